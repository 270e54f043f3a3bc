/*
 * Drives the settings and licence forms through their handlers without a message loop, then reads
 * back what the stores hold. FormsTestBase builds on AiTestBase by aiming TrialStore, DeviceId and
 * the activation client at the same folder, registry key and server URL, with a clock the test
 * moves through Now. The Stores collection keeps these tests from running beside others that share
 * the static stores, and the explicit Dispose clears the overrides the constructor set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LT_Spelling_1;
using SpellChecker.Ai;
using SpellChecker.Licensing;
using Xunit;

namespace SpellChecker.Tests
{
    /// <summary>AiTestBase's places and stand-in, with the trial store, device ID and licence server there too.</summary>
    public abstract class FormsTestBase : AiTestBase, IDisposable
    {
        /// <summary>
        /// Clock the trial store reads through the delegate given in the constructor; changing it
        /// later moves the trial's time without another Reload.
        /// </summary>
        protected DateTime Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        protected FormsTestBase()
        {
            StoreTestBase.PointTrialStoreAt(Dir, RegKey, () => Now);
            // Reload has to follow the redirection, so TrialStore drops what it read earlier and
            // reads the records at the test's own paths.
            TrialStore.Reload();
            // DeviceId is internal to the library; its override is reached by name.
            typeof(TrialStore).Assembly.GetType("SpellChecker.Licensing.DeviceId")
                .GetProperty("RegistryPathOverride").SetValue(null, RegKey);
            // Activation requests go to the Url from AiTestBase rather than the built-in endpoint.
            LicenseActivationClient.EndpointOverride = Url + "api/activate";
        }

        /// <summary>
        /// Explicit interface implementation: it clears the clock and endpoint overrides, and the
        /// Dispose() call inside cannot come back here, as an explicit implementation is not
        /// callable by its bare name, so it reaches the inherited method.
        /// </summary>
        void IDisposable.Dispose()
        {
            TrialStore.UtcNowOverride = null;
            LicenseActivationClient.EndpointOverride = null;
            Dispose();
        }

        /// <summary>
        /// Runs a form's async handler off the test thread: Mono gives a thread that builds a form
        /// a WinForms context, which no message loop pumps here, so awaiting there would hang.
        /// </summary>
        protected static void Run(Func<Task> handler)
        {
            // Wait returns false after 30 seconds, failing the test instead of blocking it; an
            // exception thrown by the handler surfaces through Wait.
            Assert.True(Task.Run(handler).Wait(30000));
        }
    }

    [Collection("Stores")]
    public class SettingsFormTests : FormsTestBase
    {
        [Fact]
        public void SaveStoresWhatWasEntered()
        {
            using (var form = new SettingsForm())
            {
                // SelectedIndex is set from the enum, so the combo box items must stay in
                // AiProvider's order.
                form.cmbProvider.SelectedIndex = (int)AiProvider.Claude;
                // Spaces around the typed key are trimmed before it is stored.
                form.txtApiKey.Text = " sk-test-5678 ";
                form.txtModel.Text = "claude-test";
                form.chkSentenceRewrite.Checked = true;
                // The click handler is called directly; SettingsChanged then tells the caller that
                // something was saved.
                form.btnSave_Click(form.btnSave, EventArgs.Empty);
                Assert.True(form.SettingsChanged);
            }
            // Reload rereads the settings file, proving the values were written and not just kept
            // in memory.
            AiSettingsStore.Reload();
            Assert.Equal(AiProvider.Claude, AiSettingsStore.CurrentProvider);
            Assert.Equal("sk-test-5678", AiSettingsStore.GetApiKey(AiProvider.Claude));
            Assert.Equal("claude-test", AiSettingsStore.GetModel(AiProvider.Claude));
            Assert.True(AiSettingsStore.SentenceRewrite);
            Assert.False(AiSettingsStore.AnyLanguage);

            // The stored key is shown masked; saving LM Studio with no key typed keeps Claude's.
            using (var form = new SettingsForm())
            {
                // A reopened form shows only the stored key's last four characters and leaves the
                // key box empty.
                Assert.Equal("Saved key: …5678", form.lblStoredKey.Text);
                Assert.Equal("", form.txtApiKey.Text);
                form.cmbProvider.SelectedIndex = (int)AiProvider.LmStudio;
                form.txtBaseUrl.Text = "http://127.0.0.1:1";
                form.numConcurrency.Value = 4;
                form.chkAnyLanguage.Checked = true;
                // Saving with an empty key box leaves the stored keys as they were, and ticking
                // any-language turns the effective mode into AI only.
                form.btnSave_Click(form.btnSave, EventArgs.Empty);
            }
            AiSettingsStore.Reload();
            Assert.Equal("http://127.0.0.1:1", AiSettingsStore.GetBaseUrl(AiProvider.LmStudio));
            Assert.Equal(4, AiSettingsStore.GetConcurrency(AiProvider.LmStudio));
            Assert.Equal("sk-test-5678", AiSettingsStore.GetApiKey(AiProvider.Claude));
            Assert.Equal(AiMode.AiOnly, AiSettingsStore.EffectiveMode);
        }

        [Fact]
        public void CancelSavesNothing()
        {
            using (var form = new SettingsForm())
            {
                // Showing the form lets PerformClick work, as WinForms raises Click from it only
                // on a selectable control.
                form.Show();
                form.cmbProvider.SelectedIndex = (int)AiProvider.Gemini;
                form.txtApiKey.Text = "key";
                form.chkSentenceRewrite.Checked = true;
                form.chkAnyLanguage.Checked = true;
                form.cmbLanguage.SelectedIndex = 0;
                form.btnCancel.PerformClick();
                form.Close();
                Assert.False(form.SettingsChanged);
            }
            // Cancel also undoes the language picked in the form, so the UI stays English.
            Assert.True(UiText.English);
            AiSettingsStore.Reload();
            // No settings file is created at all when the form is cancelled.
            Assert.False(File.Exists(AiSettingsStore.PathOverride));
            Assert.False(AiSettingsStore.HasApiKeyFor(AiProvider.Gemini));
            Assert.False(AiSettingsStore.SentenceRewrite);
            Assert.False(AiSettingsStore.AnyLanguage);
        }

        [Fact]
        public void SwitchingTheLanguageRelabelsTheForm()
        {
            using (var form = new SettingsForm())
            {
                Assert.Equal("Save", form.btnSave.Text);
                // Index 0 is Lithuanian; the form relabels at once, before anything is saved.
                form.cmbLanguage.SelectedIndex = 0;
                Assert.False(UiText.English);
                Assert.Equal("AI ir kalbos nustatymai", form.Text);
                Assert.Equal("Išsaugoti", form.btnSave.Text);
                Assert.Equal("Raktas neįrašytas", form.lblStoredKey.Text);
            }
        }

        [Fact]
        public void KeyCheckShowsTheStandInsError()
        {
            using (var form = new SettingsForm())
            {
                form.cmbProvider.SelectedIndex = (int)AiProvider.Gemini;
                form.txtApiKey.Text = "wrong-key";
                // The rejection message the server at Url returns for the key ends up in
                // lblValidation.
                Run(form.CheckKeyAsync);
                Assert.Equal("Gemini rejected the request: API key not valid. Please pass a valid API key.", form.lblValidation.Text);
            }
        }
    }

    [Collection("Stores")]
    public class LicenseFormTests : FormsTestBase
    {
        [Fact]
        public void RefusesMalformedAndBadlySignedKeys()
        {
            // Three days into the trial the status ends with 11 days left, which fits the 14-day
            // expiry pinned in TrialStoreTests.
            Now = Now.AddDays(3);
            using (var form = new LicenseForm())
            {
                Assert.EndsWith("Days left: 11", form.lblStatus.Text);
                form.txtKey.Text = "LTSP1-garbage";
                Run(form.ActivateAsync);
                // A key that cannot be decoded is refused on format, before any signature check.
                Assert.Equal("Invalid licence key format.", form.lblError.Text);

                string payload = LicenseCodec.BuildPayload("Test", Now, null);
                // This key is well formed but its signature bytes do not verify against the
                // payload, so the error switches to the signature message.
                form.txtKey.Text = LicenseCodec.Encode(Encoding.UTF8.GetBytes(payload), new byte[256]);
                Run(form.ActivateAsync);
                Assert.Equal("The licence key is not valid (bad signature).", form.lblError.Text);
            }
            // Neither refused key is stored or licenses the program.
            Assert.False(TrialStore.IsLicensed);
            Assert.Equal("", TrialStore.LicenseKeyText);
        }

        [Fact]
        public async Task LicenceStandInRefusesActivation()
        {
            // When the server refuses, TryActivateAsync returns a result rather than throwing;
            // Allowed and Error carry the refusal.
            var result = await LicenseActivationClient.TryActivateAsync("LTSP1-AAEC.AwQ=", CancellationToken.None);

            Assert.False(result.Allowed);
            Assert.Equal("The licence key is already activated on the allowed number of computers.", result.Error);
        }
    }
}
