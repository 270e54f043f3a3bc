using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LT_Spelling_1;
using SpellChecker.Ai;
using SpellChecker.Licensing;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace SpellChecker.Tests
{
    /// <summary>
    /// The add-in as Word runs it: one ThisAddIn and Ribbon1 for the test run over the Word stand-in, a fresh
    /// document, trial and stores per test, and the checker pane shown in a form with a message loop pumped here.
    /// </summary>
    [Collection("Stores")]
    public class AddInTests : FormsTestBase
    {
        // The shipped data's misspelling (knyyga) and agreement error (gera namas).
        private const string Text = "Aš skaitau gerą knyyga. Jis skaito gera namas.";

        private static readonly Word.Application App = new Word.Application();
        private static ThisAddIn _addIn;
        private readonly UiContext _context = new UiContext();
        private Form _form;
        private Microsoft.Office.Tools.CustomTaskPane _pane;
        private CheckerPane _ui;
        private Word.Document _doc;

        public AddInTests()
        {
            AiRuntime.TakeLastError();
            if (_addIn == null)
            {
                _addIn = new ThisAddIn(new Microsoft.Office.Tools.Word.ApplicationFactory(), App);
                _addIn.OnStartup();
                Globals.Ribbons.Ribbon1 = new Ribbon1();
                Globals.Ribbons.Ribbon1.PerformLoad();
            }
            // A failed load would end in a message box: the test stops here instead.
            Assert.True(_addIn.EnsureSpellCheckerInitializedAsync().Result, _addIn.SpellCheckerInitError);
            Ribbon.dropDownMode.SelectedItemIndex = 0;
        }

        private static Ribbon1 Ribbon { get { return Globals.Ribbons.Ribbon1; } }
        private ListBox Issues { get { return (ListBox)_ui.Controls["lstIssues"]; } }
        private List<string> Listed { get { return Issues.Items.Cast<string>().ToList(); } }

        // A user action, then the scan it starts. Mono installs its own context whenever a control is created (the
        // suggestion box makes one), so this thread's context is set again first.
        private void Act(Action action)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            action();
            WaitForScan();
        }

        private void Click(string button) { Act(((Button)_ui.Controls[button]).PerformClick); }

        // Word's UI thread: continuations posted to it run when the test pumps (Mono's Windows Forms context posts to
        // the thread that made the first one, not to this one).
        private sealed class UiContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) { Posted.Enqueue(() => d(state)); }
        }

        // Runs a test on a thread of its own with a message loop, as Word's UI thread has.
        private void Ui(Action test)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { test(); }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    if (_pane != null) _addIn.CustomTaskPanes.Remove(_pane);
                    if (_form != null) _form.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        // Opens a document with the text, shows its pane and presses Check.
        private void Check(string text)
        {
            _doc = App.Documents.Add();
            _doc.Content.Text = text;
            string error;
            Assert.True(_addIn.TryEnsureActiveCheckerPane(out _pane, out _ui, out error), error);
            _ui.Dock = DockStyle.Fill;
            _form = new Form();
            _form.Controls.Add(_ui);
            _form.Show();
            Act(Ribbon.buttonCheck.PerformClick);
        }

        // Pumps the message loop until the pane no longer shows loading or checking ("...").
        private void WaitForScan()
        {
            Label count = (Label)_ui.Controls["lblCount"];
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            Action posted;
            do { Application.DoEvents(); while (_context.Posted.TryDequeue(out posted)) posted(); Thread.Sleep(10); }
            while (count.Text.Contains("...") && DateTime.UtcNow < until);
            Assert.DoesNotContain("...", count.Text);
        }

        private string DocText { get { return _doc.Content.Text; } }

        [Fact]
        public void CheckListsTheMisspellingAndTheAgreementError()
        {
            Ui(() =>
            {
                Check(Text);
                Assert.Equal(new[] { "knyyga", "gera" }, Listed);
            });
        }

        [Fact]
        public void ReplacePutsTheChosenSuggestionIntoTheDocument()
        {
            Ui(() =>
            {
                Check(Text);
                Issues.SelectedIndex = 0;
                string chosen = (string)((ComboBox)_ui.Controls["cmbSuggestions"]).SelectedItem;
                Click("btnApply");
                Assert.Equal(Text.Replace("knyyga", chosen) + "\r", DocText);
                Assert.Equal(new[] { "gera" }, Listed);
            });
        }

        [Fact]
        public void IgnoreDropsOneIssueAndIgnoreAllEveryOccurrence()
        {
            Ui(() =>
            {
                Check("Aš skaitau knyyga. Jis skaito gera namas. Ji skaito knyyga.");
                Issues.SelectedIndex = 0;
                Click("btnIgnore");
                Assert.Equal(new[] { "gera", "knyyga" }, Listed);
                Issues.SelectedIndex = 1;
                Click("btnIgnoreAll");
                Assert.Equal(new[] { "gera" }, Listed);
            });
        }

        [Fact]
        public void NextSelectsTheNextIssueInTheText()
        {
            Ui(() =>
            {
                Check(Text);
                Click("btnNext");
                Assert.Equal("knyyga", App.Selection.Range.Text);
                Click("btnNext");
                Assert.Equal("gera", App.Selection.Range.Text);
                Assert.Equal(1, Issues.SelectedIndex);
            });
        }

        [Fact]
        public void ReplaceAllFixesEveryIssue()
        {
            Ui(() =>
            {
                Check(Text);
                Click("btnApplyAll");
                Assert.Empty(Listed);
                Assert.Equal("Aš skaitau gerą knyga. Jis skaito geras namas.\r", DocText);
            });
        }

        [Fact]
        public void IgnoreCapitalizedDropsTheCapitalizedWord()
        {
            Ui(() =>
            {
                Check("Jis skaito gera namas. Aš skaitau Knyyga.");
                Assert.Equal(new[] { "gera", "Knyyga" }, Listed);
                Act(() => ((CheckBox)_ui.Controls["checkBoxIgnoreCapitalized"]).Checked = true);
                Assert.Equal(new[] { "gera" }, Listed);
            });
        }

        [Fact]
        public void AnIgnoredWordStaysOutAfterAnotherIssueIsReplaced()
        {
            Ui(() =>
            {
                Check("Jis skaito namaz.\rJi skaito nammas.");
                Assert.Equal(new[] { "namaz", "nammas" }, Listed);
                Issues.SelectedIndex = 0;
                Click("btnIgnore");
                Issues.SelectedIndex = 0;
                Click("btnApply");
                Assert.Empty(Listed);
            });
        }

        [Fact]
        public void ACapitalizedMisspellingFirstScannedUnderIgnoreCapsIsListedOnceTheOptionIsOff()
        {
            Ui(() =>
            {
                Check("Jis skaito Nammas ir namaz.");
                CheckBox ignoreCaps = (CheckBox)_ui.Controls["checkBoxIgnoreCapitalized"];
                Act(() => ignoreCaps.Checked = true);
                Assert.Equal(new[] { "namaz" }, Listed);
                _doc.Content.Text = "Jis skaito Nammas ir namaz.\rJi skaito Knygaa.";
                Act(Ribbon.buttonCheck.PerformClick);
                Act(Ribbon.buttonCheck.PerformClick);
                Assert.Equal(new[] { "namaz" }, Listed);
                Act(() => ignoreCaps.Checked = false);
                Assert.Equal(new[] { "Nammas", "namaz", "Knygaa" }, Listed);
            });
        }

        // Hybrid (1) sends the locally flagged sentences, AI only (2) every sentence; the stand-in flags knyyga only.
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void AiModesListTheStandInsVerdict(int mode)
        {
            Ui(() =>
            {
                AiSettingsStore.Save(AiProvider.OpenAi, ApiKey, null);
                AiSettingsStore.SetMode(AiMode.Off);
                Check(Text);
                Act(() => Ribbon.dropDownMode.SelectedItemIndex = mode);
                Assert.Equal(new[] { "knyyga" }, Listed);
                Assert.Equal(new[] { "knyga" }, Ribbon.GetIssueAt(0).Suggestions);
            });
        }
    }
}
