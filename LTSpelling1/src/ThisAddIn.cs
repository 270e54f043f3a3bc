using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SpellChecker;
using SpellChecker.Ai;
using Word = Microsoft.Office.Interop.Word;

namespace LT_Spelling_1
{
    public partial class ThisAddIn
    {
        private readonly object _initLock = new object();
        private Task<bool> _initTask;
        private volatile SpellCheckService _spellService;
        private bool _documentChangeHooked;
        private DateTime _ignoreSelectionUntilUtc = DateTime.MinValue;

        public SpellCheckService SpellService { get { return _spellService; } }
        public bool IsSpellCheckerReady { get { return _spellService != null; } }
        public string SpellCheckerInitError { get; private set; }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // The dictionary starts loading at once, so the first check seldom waits for it.
            EnsureSpellCheckerInitializedAsync();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // Sentence verdicts still waiting for their delayed save are written now.
            SentenceCache.FlushAll();
        }

        /// <summary>
        /// Loads the shipped dictionary and word list once, on a worker thread; every caller
        /// awaits the same load. A failed load stays failed and its message is in
        /// SpellCheckerInitError.
        /// </summary>
        public Task<bool> EnsureSpellCheckerInitializedAsync()
        {
            lock (_initLock)
            {
                if (_initTask == null) _initTask = Task.Run(() => LoadSpellChecker());
                return _initTask;
            }
        }

        private bool LoadSpellChecker()
        {
            try
            {
                // The library's data folder is copied beside SpellChecker.dll, in the add-in's folder.
                string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                DictionaryRuntime runtime = DictionaryRuntime.Build(DictionaryBinaryReader.Load(Path.Combine(dataDir, "dict.bin")));
                var index = new SuggestionIndex(WordFreqBinaryReader.Load(Path.Combine(dataDir, "lt_freq.bin")));
                _spellService = new SpellCheckService(index, runtime);
                return true;
            }
            catch (Exception ex)
            {
                SpellCheckerInitError = ex.Message;
                return false;
            }
        }

        public void EnsureDocumentChangeHooked()
        {
            if (_documentChangeHooked) return;
            Application.DocumentChange += Application_DocumentChange;
            Application.WindowSelectionChange += Application_WindowSelectionChange;
            _documentChangeHooked = true;
        }

        private void Application_DocumentChange()
        {
            // The issue state is kept per document; the next read must look at the new one.
            Globals.Ribbons.Ribbon1.InvalidateIssueStateCache();
        }

        private void Application_WindowSelectionChange(Word.Selection Sel)
        {
            // Echoes of the add-in's own selection moves are ignored (IgnoreSelectionChangesFor).
            if (DateTime.UtcNow < _ignoreSelectionUntilUtc || GetActiveCheckerControl() == null) return;
            // A selection the user made drops the selected issue; the list then follows the cursor.
            Globals.Ribbons.Ribbon1.EnablePassiveSelectionScrollMode();
            Globals.Ribbons.Ribbon1.SyncIssueListScrollToCurrentSelection();
        }

        public void IgnoreSelectionChangesFor(int milliseconds)
        {
            _ignoreSelectionUntilUtc = DateTime.UtcNow.AddMilliseconds(milliseconds);
        }

        // Task panes belong to a document window, as Word shows them.
        private Microsoft.Office.Tools.CustomTaskPane FindActiveCheckerPane()
        {
            object window;
            try { window = Application.ActiveWindow; } catch { return null; }
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in CustomTaskPanes)
                if (pane.Window == window && pane.Control is CheckerPane) return pane;
            return null;
        }

        public CheckerPane GetActiveCheckerControl()
        {
            Microsoft.Office.Tools.CustomTaskPane pane = FindActiveCheckerPane();
            return pane == null ? null : (CheckerPane)pane.Control;
        }

        public List<CheckerPane> GetAllCheckerControls()
        {
            var result = new List<CheckerPane>();
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in CustomTaskPanes)
                if (pane.Control is CheckerPane) result.Add((CheckerPane)pane.Control);
            return result;
        }

        public void SetActiveCheckerPaneVisible(bool visible)
        {
            Microsoft.Office.Tools.CustomTaskPane pane = FindActiveCheckerPane();
            if (pane != null) pane.Visible = visible;
        }

        /// <summary>
        /// Finds the checker pane of the active window, or creates it (hidden) with its events
        /// handed to Ribbon1.
        /// </summary>
        public bool TryEnsureActiveCheckerPane(out Microsoft.Office.Tools.CustomTaskPane pane, out CheckerPane paneUi, out string error)
        {
            pane = null; paneUi = null; error = null;
            try
            {
                pane = FindActiveCheckerPane();
                if (pane == null)
                {
                    var ui = new CheckerPane();
                    HookPaneEvents(ui);
                    ui.SetLocalOptionsAvailable(AiSettingsStore.EffectiveMode != AiMode.AiOnly);
                    pane = CustomTaskPanes.Add(ui, "LT Checker", Application.ActiveWindow);
                }
                paneUi = (CheckerPane)pane.Control;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private void HookPaneEvents(CheckerPane ui)
        {
            ui.ApplyClicked += ApplyIssue;
            ui.IgnoreClicked += index => Globals.Ribbons.Ribbon1.IgnoreIssueAt(index);
            ui.IgnoreAllClicked += index => Globals.Ribbons.Ribbon1.IgnoreAllIssuesAt(index);
            ui.NextClicked += () => Globals.Ribbons.Ribbon1.ShowNextIssueFromList();
            ui.IssueSelected += index => Globals.Ribbons.Ribbon1.SelectIssueAtIndex(index);
            ui.ApplyAllClicked += ApplyAllIssues;
            ui.SettingsChanged += RescanWithNewOptions;
        }

        private void ApplyIssue(int index, string suggestion)
        {
            Ribbon1 ribbon = Globals.Ribbons.Ribbon1;
            Word.Document doc = Application.ActiveDocument;
            SpellingIssue issue = ribbon.GetIssueAt(index);
            // Without a chosen suggestion nothing is replaced.
            if (doc == null || issue == null || string.IsNullOrEmpty(suggestion)) return;
            Word.Range range = ribbon.ResolveIssueRangeForApply(doc, issue);
            if (range == null) return;
            // The sentence is noted before the edit, while its paragraph still holds it.
            ribbon.NoteSentenceFixed(doc, issue, suggestion);
            Ribbon1.ApplySuggestionToRange(range, suggestion);
            ribbon.RefreshIssuesAndShowCurrent(doc);
        }

        private void ApplyAllIssues()
        {
            Word.Document doc = Application.ActiveDocument;
            if (doc == null) return;
            Globals.Ribbons.Ribbon1.ApplyAllIssues(doc);
            Globals.Ribbons.Ribbon1.RefreshIssuesWithoutSelection(doc);
        }

        private void RescanWithNewOptions()
        {
            Word.Document doc = Application.ActiveDocument;
            if (doc == null) return;
            // Paragraph results cached under the old capital-letter options are dropped first.
            Globals.Ribbons.Ribbon1.ClearParagraphIssueCache();
            Globals.Ribbons.Ribbon1.RefreshIssuesWithoutSelection(doc);
        }
    }
}
