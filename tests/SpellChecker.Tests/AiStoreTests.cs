/*
 * Checks the AI stores on the isolated places that AiTestBase sets up. AiRuntime keeps verdicts
 * keyed by model and sentence, and it hands on an error once. AiSettingsStore must survive a
 * reload and a read that failed while another handle held the file. SentenceCache files must be
 * readable under another profile name. The last test checks the suggestion rules, with and without
 * the any-language override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpellChecker.Ai;
using Xunit;

namespace SpellChecker.Tests
{
    [Collection("Stores")]
    public class AiStoreTests : AiTestBase
    {
        [Fact]
        public void RuntimeKeepsAVerdictUntilClearCacheAndHandsOnAnErrorOnce()
        {
            // The verdict is keyed by model and sentence together.
            AiRuntime.StoreVerdict("m", "Sakinys.", new VerifyVerdict { IsError = true });
            VerifyVerdict verdict;
            Assert.True(AiRuntime.TryGetVerdict("m", "Sakinys.", out verdict) && verdict.IsError);
            AiRuntime.ClearCache();
            Assert.False(AiRuntime.TryGetVerdict("m", "Sakinys.", out verdict));

            // Only the first error is kept until it is taken, and taking it clears it, so the
            // second take gives null.
            AiRuntime.RecordError("first");
            AiRuntime.RecordError("second");
            Assert.Equal("first", AiRuntime.TakeLastError());
            Assert.Null(AiRuntime.TakeLastError());
        }

        [Fact]
        public void SettingsStoreReadsBackAfterReloadWithTheKeyProtected()
        {
            // The key's surrounding spaces are trimmed on save, as the read-back below shows.
            AiSettingsStore.Save(AiProvider.Claude, " sk-secret-9876 ", "claude-x");
            // A blank model reads back as the provider's default model.
            AiSettingsStore.Save(AiProvider.Gemini, "g-key", " ");
            // LM Studio is saved last, so it becomes the current provider.
            AiSettingsStore.Save(AiProvider.LmStudio, null, null, "http://127.0.0.1:1234");

            AiSettingsStore.Reload();

            Assert.Equal("sk-secret-9876", AiSettingsStore.GetApiKey(AiProvider.Claude));
            Assert.Equal("claude-x", AiSettingsStore.GetModel(AiProvider.Claude));
            Assert.Equal(AiModelCatalog.DefaultModel(AiProvider.Gemini), AiSettingsStore.GetModel(AiProvider.Gemini));
            Assert.Equal("http://127.0.0.1:1234", AiSettingsStore.GetBaseUrl(AiProvider.LmStudio));
            Assert.Equal(AiProvider.LmStudio, AiSettingsStore.CurrentProvider);
            // The key must not appear in the settings file as plain text.
            Assert.DoesNotContain("sk-secret", File.ReadAllText(AiSettingsStore.SettingsPath));
        }

        [Fact]
        public void SavingAfterAReadThatFailedOnceKeepsTheOtherProvidersKeys()
        {
            AiSettingsStore.Save(AiProvider.OpenAi, "sk-open-1234", null);
            AiSettingsStore.Save(AiProvider.Claude, "sk-claude-5678", null);

            // Another process holds the file while this one reads it.
            using (new FileStream(AiSettingsStore.SettingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // This reload cannot read the locked file. The save that follows must still keep
                // the OpenAI and Claude keys and not write Gemini's key alone.
                AiSettingsStore.Reload();
            }
            AiSettingsStore.Save(AiProvider.Gemini, "g-key", null);
            // Reloading from disk proves that all three keys were written to the file, not only
            // kept in memory.
            AiSettingsStore.Reload();

            Assert.Equal("sk-open-1234", AiSettingsStore.GetApiKey(AiProvider.OpenAi));
            Assert.Equal("sk-claude-5678", AiSettingsStore.GetApiKey(AiProvider.Claude));
            Assert.Equal("g-key", AiSettingsStore.GetApiKey(AiProvider.Gemini));
        }

        [Fact]
        public void SentenceCacheStoresToAndLoadsFromItsDirectory()
        {
            // A random profile name means no entry kept in memory from another test can answer.
            string profile = "p" + Guid.NewGuid().ToString("N");
            SentenceCache.Store(profile, "Sakinys.", new List<CachedIssue> { new CachedIssue { Word = "Sakinys", Start = 0, End = 7, Suggestions = { "Sakinis" } } });
            // Flush writes the profile to the file named profile + ".json" in the cache directory,
            // which is the file copied below.
            SentenceCache.Flush(profile);

            // A profile not yet read in this process loads the file written for the first.
            string copy = "q" + Guid.NewGuid().ToString("N");
            File.Copy(Path.Combine(Dir, "cache", profile + ".json"), Path.Combine(Dir, "cache", copy + ".json"));
            List<CachedIssue> loaded;
            Assert.True(SentenceCache.TryGet(copy, "Sakinys.", out loaded));
            Assert.Equal("Sakinis", loaded.Single().Suggestions.Single());
            Assert.False(SentenceCache.TryGet(copy, "Kitas.", out loaded));
        }

        [Fact]
        public void SuggestionRulesTheAddInCalls()
        {
            Assert.False(AiSuggestionRules.IsSentenceIssue("du žodžiai"));
            Assert.True(AiSuggestionRules.IsSentenceIssue("trys žodžiai čia"));
            Assert.True(AiSuggestionRules.IsDelete(" [IŠMESTI] "));
            Assert.False(AiSuggestionRules.IsDelete("išmesti"));

            // Each word maps to a set of ids, and the ids function gives null for a word that is
            // not listed.
            var lexicon = new Dictionary<string, HashSet<int>>
            {
                { "namas", new HashSet<int> { 1 } }, { "knygos", new HashSet<int> { 2 } },
                { "knyga", new HashSet<int> { 2 } }, { "stalas", new HashSet<int> { 3 } }
            };
            Func<string, HashSet<int>> ids = w => lexicon.TryGetValue(w, out var set) ? set : null;
            // A factory is used because ApplyLexiconFilter changes the result it is given, so each
            // run needs a fresh copy.
            Func<AiParagraphResult> result = () => new AiParagraphResult
            {
                Issues =
                {
                    new AiIssue { Word = "namas", Suggestions = { "namaz" } },
                    new AiIssue { Word = "knygos", Suggestions = { "stalas", "knyga" } },
                    new AiIssue { Word = "knyyga", Suggestions = { "knyga" } },
                    new AiIssue { Word = "namas" }
                }
            };

            AiParagraphResult filtered = result();
            AiSuggestionRules.ApplyLexiconFilter(filtered, ids);
            // Expected outcome: namas→namaz goes, because namaz has no ids; knygos keeps knyga,
            // which shares id 2, and loses stalas, which has id 3; knyyga, itself unlisted, keeps
            // knyga; the namas issue with no suggestions goes.
            Assert.Equal(new[] { "knygos:knyga", "knyyga:knyga" }, filtered.Issues.Select(i => i.Word + ":" + string.Join(",", i.Suggestions)));

            // Any-language checking leaves the result to the model.
            AiSettingsStore.AnyLanguageOverride = true;
            filtered = result();
            AiSuggestionRules.ApplyLexiconFilter(filtered, ids);
            // Cleared before the assert, so a failure cannot leave the override set for later
            // tests.
            AiSettingsStore.AnyLanguageOverride = null;
            // All four issues stay, unfiltered.
            Assert.Equal(4, filtered.Issues.Count);
        }
    }
}
