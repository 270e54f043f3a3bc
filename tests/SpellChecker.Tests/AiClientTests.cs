using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SpellChecker.Ai;
using Stubs;
using Xunit;

namespace SpellChecker.Tests
{
    /// <summary>Fresh settings, cache and registry places, and the provider stand-in on a free loopback port.</summary>
    public abstract class AiTestBase : IDisposable
    {
        protected const string ApiKey = "test-key";
        /// <summary>
        /// Guid format "N" gives 32 hex digits and no dashes, so each test instance gets a folder
        /// and registry key that no other run shares.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ltsp-ai-" + Guid.NewGuid().ToString("N"));
        protected readonly string RegKey = @"Software\LT-Spelling-1-Tests\" + Guid.NewGuid().ToString("N");
        protected readonly string Url;
        private readonly ProviderStub _stub;

        protected AiTestBase()
        {
            Directory.CreateDirectory(Dir);
            AiSettingsStore.PathOverride = Path.Combine(Dir, "ai.json");
            AiSettingsStore.RegistryKeyOverride = RegKey + @"\Ai";
            // Reload comes after the overrides so the store starts from the new, empty places.
            AiSettingsStore.Reload();
            SentenceCache.DirectoryOverride = Path.Combine(Dir, "cache");
            UiText.RegistryPathOverride = RegKey;
            UiText.Reload();

            string words = Path.Combine(Dir, "words.tsv");
            File.WriteAllText(words, "knyyga\tknyga\n");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _stub = ProviderStub.Start(port, ApiKey, words);
            // The trailing slash lets the endpoint paths below be appended as they are, and the LM
            // Studio test appends "v1" to it.
            Url = "http://127.0.0.1:" + port + "/";
            OpenAiGrammarClient.EndpointOverride = Url + "v1/chat/completions";
            ClaudeGrammarClient.EndpointOverride = Url + "v1/messages";
            GeminiGrammarClient.EndpointOverride = Url + "v1beta/interactions";
        }

        public void Dispose()
        {
            _stub.Stop();
            // A chained assignment, so all three endpoints go back to null.
            OpenAiGrammarClient.EndpointOverride = ClaudeGrammarClient.EndpointOverride = GeminiGrammarClient.EndpointOverride = null;
            AiGrammarClient.LmStudioBaseUrlOverride = null;
            AiRuntime.ClearCache();
            // With false as the second argument, DeleteSubKeyTree does not throw when the key is
            // missing.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel, which keeps the static store
    /// overrides from being shared between tests.
    /// </summary>
    [Collection("Stores")]
    public class AiClientTests : AiTestBase
    {
        /// <summary>
        /// One row per AiProvider value, each wrapped in a one-element array as MemberData needs,
        /// so every provider in the enum is covered.
        /// </summary>
        public static IEnumerable<object[]> Providers()
        {
            return Enum.GetValues(typeof(AiProvider)).Cast<object>().Select(p => new[] { p });
        }

        [Theory]
        [MemberData(nameof(Providers))]
        public void ChecksAPackAndVerifiesThroughTheStandIn(AiProvider provider)
        {
            AiSettingsStore.Save(provider, ApiKey, null, Url);
            string first = "Vakar skaičiau knyyga apie jūrą.";
            string second = "Ši knyyga gera, o kita knyyga ne.";

            Dictionary<string, AiParagraphResult> results = AiGrammarClient.CheckPack(new[] { first, second }, ApiKey, AiSettingsStore.Model, CancellationToken.None);

            AiIssue issue = Assert.Single(results[first].Issues);
            // Worked offsets: "Vakar " is 6 characters and "skaičiau " is 9, so knyyga starts at
            // 15 and ends at 21, exclusive.
            Assert.Equal(new[] { 15, 21 }, new[] { issue.Start, issue.End });
            Assert.Equal(new[] { "knyga" }, issue.Suggestions);
            // Both occurrences are found: "Ši " puts the first at 3, and "Ši knyyga gera, o kita "
            // puts the second at 23.
            Assert.Equal(new[] { 3, 23 }, results[second].Issues.Select(i => i.Start));

            // The guillemets mark the word under question, and the verdicts come back keyed by
            // each item's Id.
            Dictionary<int, VerifyVerdict> verdicts = AiGrammarClient.VerifyBatch(new[]
            {
                new VerifyItem { Id = 1, Sentence = "Vakar skaičiau «knyyga» apie jūrą.", Word = "knyyga" },
                new VerifyItem { Id = 2, Sentence = "Ši «knyga» gera.", Word = "knyga" }
            }, ApiKey, AiSettingsStore.Model, CancellationToken.None);

            Assert.True(verdicts[1].IsError);
            Assert.Equal(new[] { "knyga" }, verdicts[1].Suggestions);
            Assert.False(verdicts[2].IsError);
        }

        [Theory]
        [MemberData(nameof(Providers))]
        public async Task ValidateAcceptsTheKeyAndReportsAWrongOne(AiProvider provider)
        {
            AiValidationResult ok = await AiGrammarClient.ValidateAsync(provider, ApiKey, null, Url, CancellationToken.None);
            AiValidationResult wrong = await AiGrammarClient.ValidateAsync(provider, "wrong-key", null, Url, CancellationToken.None);

            Assert.True(ok.Ok, ok.Message);
            Assert.False(wrong.Ok);
            // The providers' authentication errors, in either UI language, name the API key.
            Assert.Contains("API", wrong.Message);
        }

        [Fact]
        public async Task LmStudioAnswersFromTheServersModelList()
        {
            LmStudioGrammarClient.RefreshBlocking(Url, ApiKey);

            Assert.Equal(ProviderStub.LoadedQuantization, LmStudioGrammarClient.QuantizationFor("STUB-MODEL"));
            Assert.Null(LmStudioGrammarClient.QuantizationFor("other"));
            // A model name the server does not know resolves to the loaded model.
            Assert.Equal(ProviderStub.LoadedModel, LmStudioGrammarClient.ResolveModel("other"));
            // An empty model name with a base URL ending in v1 also resolves to the loaded model.
            Assert.Equal(ProviderStub.LoadedModel, (await AiGrammarClient.ValidateAsync(AiProvider.LmStudio, ApiKey, "", Url + "v1", CancellationToken.None)).ResolvedModel);
        }
    }
}
