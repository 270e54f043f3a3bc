/*
 * Runs the document check behind the ribbon and keeps one issue list per open document. A click
 * passes the licence/trial gate, loads the spell checker and shows the pane. StartIssueScan then
 * snapshots the active document's text, with tracked deletions masked, and its paragraph layout on
 * the UI thread, and runs FindAllIssuesInText on a worker thread. The worker reuses cached
 * paragraph results, otherwise checks each sentence locally and, in hybrid or AI-only mode, with
 * AI verdicts fetched beforehand. Results are kept only if the same document still has the same
 * text. Each issue's live Word range is resolved only when the issue is shown or applied.
 */
using Microsoft.Office.Tools.Ribbon;
using SpellChecker;
using SpellChecker.Ai;
using SpellChecker.TextAnalysis;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace LT_Spelling_1
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Serializes every call into Globals.ThisAddIn.SpellService. The background scan, the
        /// parallel AI packs (lexicon filter), IsListed and ApplyAllIssues on the UI thread all
        /// take this lock before calling the service, so no two threads use it at once.
        /// </summary>
        private readonly object _spellLock = new object();

        /// <summary>
        /// Ignored words per document key (FullName, else Name). Both the key and the words compare
        /// case-insensitively. IsWordIgnored and AddIgnoredWord lock on this dictionary itself,
        /// because the worker-thread scan reads it while the user may add words on the UI thread.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _ignoredWordsByDocument =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both _paragraphTextCache and _issuesByParagraph together, since the worker-thread
        /// scan reads and writes them while the UI thread may clear them after a settings change.
        /// </summary>
        private readonly object _paragraphCacheLock = new object();

        /// <summary>
        /// Paragraph cache key (document name + '|' + paragraph Id) mapped to the exact paragraph
        /// text that was last scanned. A cached issue list is reused only while this text still
        /// equals the current snapshot slice, compared ordinally.
        /// </summary>
        private Dictionary<string, string> _paragraphTextCache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Issues found for the paragraph under the same key. They are stored as clones and cloned
        /// again on reuse, so the position rewrites done for a later scan never alter the cached
        /// copy. Only complete results are stored here.
        /// </summary>
        private Dictionary<string, List<RawIssue>> _issuesByParagraph = new Dictionary<string, List<RawIssue>>(StringComparer.Ordinal);

        /// <summary>
        /// Incremented at the start of every scan. A scan that finishes with a captured version
        /// different from this value knows a newer scan has started; it drops its results and
        /// leaves the progress display to the newer scan.
        /// </summary>
        private int _scanVersion;
        /// <summary>
        /// Number of scans in flight, changed only with Interlocked. ShowCurrentIssue and
        /// HealStaleIssueList read it to tell whether a scan is busy before logging or starting a
        /// rescan.
        /// </summary>
        private int _scanRunning;
        /// <summary>
        /// Progress counters written by the worker thread through Interlocked and read by the UI
        /// timer through Volatile.Read; current counts paragraphs (or sentences while sending to
        /// AI) and total is their number.
        /// </summary>
        private int _scanProgressCurrent;
        private int _scanProgressTotal;
        /// <summary>
        /// Created on first use and then only started and stopped; a Forms timer ticks on the UI
        /// thread, so its handler may talk to the pane directly.
        /// </summary>
        private System.Windows.Forms.Timer _scanProgressTimer;
        /// <summary>
        /// Label shown next to the progress numbers; volatile because the worker sets it and the UI
        /// timer reads it.
        /// </summary>
        private volatile string _scanPhase = "Tikrinama";
        private const bool TrustSingleFixedSentence = false;
        /// <summary>
        /// Set while SyncModeDropDown writes SelectedItemIndex, so dropDownMode_SelectionChanged
        /// ignores the programmatic change instead of treating it as a user choice.
        /// </summary>
        private bool _suppressModeEvent;

        // Per-document issue state, keyed by document FullName. Each open document keeps its own
        // list + cursor so scans of different docs never clobber each other and the checker pane
        // always reflects the active document. The _issues / _currentIssueIndex surfaces below
        // delegate to the active document's entry.
        private class DocIssueState
        {
            /// <summary>
            /// Issues of the last accepted scan of this document, in the order the scan produced
            /// them.
            /// </summary>
            public List<SpellingIssue> Issues = new List<SpellingIssue>();
            /// <summary>
            /// Index into Issues of the current issue; -1 means none is current.
            /// </summary>
            public int CurrentIndex = -1;
            /// <summary>
            /// True only after the user picked or navigated to an issue. Rescans try to restore the
            /// selection only when it is set, and the passive scroll sync is skipped while it is
            /// set.
            /// </summary>
            public bool ExplicitlySelected;
            /// <summary>
            /// Set once a self-heal rescan was started for this document; cleared as soon as an
            /// issue resolves to a live range again.
            /// </summary>
            public bool HealAttempted;
        }

        /// <summary>
        /// Filled by ActiveIssueState with an empty state for each new document key it meets.
        /// </summary>
        private readonly Dictionary<string, DocIssueState> _issueStates = new Dictionary<string, DocIssueState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last state returned by ActiveIssueState and the time it was looked up; together they
        /// make the 50 ms cache.
        /// </summary>
        private DocIssueState _activeIssueStateCache;
        private DateTime _activeIssueStateStamp = DateTime.MinValue;
        /// <summary>
        /// Looks up (or creates) the state of the active document by its key. Every _issues,
        /// _currentIssueIndex, _issueExplicitlySelected and _selectionHealAttempted access goes
        /// through here, so they always target whichever document is active at that moment, give or
        /// take the 50 ms cache window.
        /// </summary>
        private DocIssueState ActiveIssueState()
        {
            // Cache for ~50ms — this getter is hit many times per selection change, and each
            // Application.ActiveDocument COM call is comparatively expensive.
            DateTime now = DateTime.UtcNow;
            // Example: two reads 20 ms apart return the same state object without any COM call; a
            // read 60 ms after the lookup asks Word for the active document again.
            if (_activeIssueStateCache != null && (now - _activeIssueStateStamp).TotalMilliseconds < 50)
                return _activeIssueStateCache;
            // When ActiveDocument throws, for example with no document open, the key stays empty
            // and all such reads share one state stored under the empty key.
            string key = "";
            try { key = GetDocumentKey(Globals.ThisAddIn.Application.ActiveDocument); } catch { }
            DocIssueState state;
            // An unknown key gets a fresh state with no issues and index -1, stored for later
            // reads.
            if (!_issueStates.TryGetValue(key, out state)) { state = new DocIssueState(); _issueStates[key] = state; }
            _activeIssueStateCache = state;
            _activeIssueStateStamp = now;
            return state;
        }

        // Drop the cached DocIssueState reference so the first read after an ActiveDocument
        // change is fresh.
        public void InvalidateIssueStateCache() { _activeIssueStateCache = null; }

        /// <summary>
        /// Token source of the current scan. CancelPendingScan swaps in a new source atomically and
        /// cancels the old one, so a scan must read this field right after cancelling to own the
        /// fresh source.
        /// </summary>
        private CancellationTokenSource _scanCts = new CancellationTokenSource();

        /// <summary>
        /// Issue list of the active document; reads and writes both go through ActiveIssueState.
        /// </summary>
        private List<SpellingIssue> _issues
        {
            get { return ActiveIssueState().Issues; }
            set { ActiveIssueState().Issues = value; }
        }

        /// <summary>
        /// Current index of the active document; -1 when nothing is current.
        /// </summary>
        private int _currentIssueIndex
        {
            get { return ActiveIssueState().CurrentIndex; }
            set { ActiveIssueState().CurrentIndex = value; }
        }

        /// <summary>
        /// Whether the user explicitly selected the current issue in the active document.
        /// </summary>
        private bool _issueExplicitlySelected
        {
            get { return ActiveIssueState().ExplicitlySelected; }
            set { ActiveIssueState().ExplicitlySelected = value; }
        }

        /// <summary>
        /// Rewrites all ribbon labels and screen tips in the current UI language. It runs on load
        /// and again on every UiText.Changed event; exceptions are swallowed so a labelling problem
        /// never breaks the ribbon.
        /// </summary>
        private void ApplyRibbonLanguage()
        {
            try
            {
                buttonCheck.Label = UiText.T("Tikrinti LT", "Check LT");
                buttonSettings.Label = "⚙ " + UiText.T("Nustatymai", "Settings");
                buttonSettings.ScreenTip = UiText.T("AI ir kalbos nustatymai", "AI and language settings");
                buttonLicense.Label = UiText.T("Licencija", "Licence");
                buttonLicense.ScreenTip = UiText.T("Bandomojo laikotarpio / licencijos būsena", "Trial period / licence status");
                buttonHelp.Label = UiText.T("Pagalba", "Help");
                buttonHelp.ScreenTip = UiText.T("Naudojimo ir diegimo pagalba (svetainėje)", "Usage and installation help (website)");
                dropDownMode.ScreenTip = UiText.T("Tikrinimo režimas: lokalus, hibridinis (lokalus + AI) arba tik AI", "Checking mode: local, hybrid (local + AI) or AI only");
                modeItemOff.Label = UiText.T("Lokalus (be AI)", "Local (no AI)");
                modeItemHybrid.Label = UiText.T("Hibridinis", "Hybrid");
                modeItemAi.Label = UiText.T("Tik AI", "AI only");
            }
            catch { }
        }

        /// <summary>
        /// Order on load: labels in the current language, subscription to later language changes,
        /// routing the shared AI runtime's log into AiLog, the mode drop-down from stored settings,
        /// and finally a trial heartbeat whose failure is ignored.
        /// </summary>
        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            ApplyRibbonLanguage();
            UiText.Changed += ApplyRibbonLanguage;
            // Route diagnostics from the shared AI runtime into the add-in's log.
            SpellChecker.Ai.AiRuntime.UsageLogger = LT_Spelling_1.Ribbon1.AiLog.Write;
            Ribbon1_LoadMode();
            // Register the launch with the trial store.
            try { SpellChecker.Licensing.TrialStore.RecordHeartbeat(); } catch { }
        }

        // Gate for starting a check: if neither the licence nor the trial is usable, the licence
        // window is opened and the check is not started.
        private bool EnsureLicensedOrTrialActive()
        {
            try
            {
                // Fast path: a usable licence or trial lets the check start without showing any
                // window.
                if (SpellChecker.Licensing.TrialStore.IsUsable) return true;

                using (var f = new LicenseForm())
                {
                    IntPtr h = IntPtr.Zero;
                    // Word's main window handle, when it can be read, becomes the dialog owner
                    // through WordWindowOwner so the licence window stays modal over Word;
                    // otherwise the dialog has no owner.
                    try { h = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                    if (h != IntPtr.Zero) f.ShowDialog(new WordWindowOwner(h));
                    else f.ShowDialog();
                }

                // Checked again because the user may have entered a valid key in the dialog just
                // shown.
                if (SpellChecker.Licensing.TrialStore.IsUsable) return true;

                MessageBox.Show(UiText.T(
                    "Be galiojančios licencijos tikrinimas nepasiekiamas. Spauskite „Licencija“ grupelėje, kai turėsite raktą.",
                    "Checking is unavailable without a valid licence. Click \"Licence\" in the group once you have a key."), "LT-Spelling-1");
                // Both the licence and the trial are still unusable after the dialog, so the
                // caller does not start the check.
                return false;
            }
            catch { return true; }   // an unexpected gate failure does not block checking
        }
        /// <summary>
        /// async void because it is a ribbon event handler; every exception is caught and shown
        /// here, since nothing awaits this method to observe one.
        /// </summary>
        private async void buttonCheck_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                if (!EnsureLicensedOrTrialActive()) return;

                // The document-change hook is ensured before anything else, so it is in place
                // before the pane and scan start.
                Globals.ThisAddIn.EnsureDocumentChangeHooked();
                Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
                if (doc == null) return;

                CheckerPane paneUi;
                Microsoft.Office.Tools.CustomTaskPane pane;
                string paneError;
                // If the pane for the active document cannot be created or found, the reason
                // returned by ThisAddIn is shown and the click ends.
                if (!Globals.ThisAddIn.TryEnsureActiveCheckerPane(out pane, out paneUi, out paneError))
                {
                    MessageBox.Show(UiText.T("Nepavyko parodyti LT Checker panelės.\n\n", "Could not show the LT Checker pane.\n\n") + paneError);
                    return;
                }

                // Toggle off when the pane is already open.
                if (pane.Visible)
                {
                    // A click while the pane is visible hides it and cancels any scan in flight,
                    // so the button works as a toggle.
                    pane.Visible = false;
                    CancelPendingScan();
                    return;
                }
                pane.Visible = true;
                // The dictionary-loading state is shown while the spell checker's initialization
                // is awaited; the first click may wait here, later ones return quickly.
                paneUi.SetDictionaryLoadingState(true);
                var initialized = await Globals.ThisAddIn.EnsureSpellCheckerInitializedAsync();
                // Hide the dictionary loading panel as soon as the dictionary is ready, before the scan.
                paneUi.SetDictionaryLoadingState(false);
                // On failure the error is shown only when ThisAddIn has an error text; otherwise
                // the click ends silently.
                if (!initialized)
                {
                    if (!string.IsNullOrWhiteSpace(Globals.ThisAddIn.SpellCheckerInitError))
                        MessageBox.Show(UiText.T("Spell checker neužsikrovė.\n\n", "The spell checker failed to load.\n\n") + Globals.ThisAddIn.SpellCheckerInitError);
                    return;
                }

                // Starts a scan that keeps the current selection. StartIssueScan returns at its
                // first await, so the rest of the scan finishes after this handler has returned.
                RefreshIssuesAndShowCurrent(doc);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.T("Klaida: ", "Error: ") + ex.ToString());
            }
        }

        /// <summary>
        /// Exchange first, then cancel: any scan that starts afterwards already sees the fresh
        /// source, while the previous scan's token is cancelled before its source is disposed.
        /// Errors are swallowed so cancelling never throws to callers such as the pane toggle.
        /// </summary>
        public void CancelPendingScan()
        {
            try
            {
                var old = Interlocked.Exchange(ref _scanCts, new CancellationTokenSource());
                if (old != null)
                {
                    old.Cancel();
                    old.Dispose();
                }
            }
            catch { }
        }

        // Tracked deletions (tracked changes ON) stay in doc.Content.Text. Mask each deleted span with
        // zero-width spaces (same length, so every offset stays aligned with Word) so it is never
        // scanned. Inserted and formatted-only revisions keep their text.
        private static string MaskDeletedRevisions(Word.Document doc, string text)
        {
            // Null text yields an empty string rather than null, so callers can always compare
            // snapshots ordinally.
            if (doc == null || string.IsNullOrEmpty(text)) return text ?? string.Empty;
            try
            {
                // Without revisions the same string instance is returned unchanged.
                if (doc.Revisions.Count == 0) return text;   // no tracked changes — the common fast path

                // The char array is created only when the first deletion is actually masked, so a
                // document whose revisions are all insertions or formatting returns the original
                // string instance.
                char[] chars = null;
                foreach (Word.Revision rev in doc.Revisions)
                {
                    try
                    {
                        // Only deletions are masked; inserted text is real content from the scan's
                        // point of view.
                        if (rev.Type != Word.WdRevisionType.wdRevisionDelete) continue;

                        Word.Range rr = rev.Range;
                        int s = rr.Start;
                        int len = rr.End - rr.Start;
                        // Revision positions are used directly as string indices into
                        // Content.Text; a span that falls outside the text is skipped.
                        if (s < 0 || len <= 0 || s + len > text.Length) continue;
                        // Verify the snapshot slot actually holds this revision's text, so we can never
                        // blank a span that wasn't the deletion.
                        if (!string.Equals(text.Substring(s, len), rr.Text, StringComparison.Ordinal)) continue;

                        // Example: a deleted 'abc ' at 10..14 becomes four zero-width spaces, so
                        // offset 14 and everything after it still line up with Word's character
                        // positions.
                        if (chars == null) chars = text.ToCharArray();
                        for (int k = s; k < s + len; k++)
                        {
                            // Control characters such as the paragraph mark '\r' keep their place,
                            // so paragraph splitting of the masked text gives the same boundaries
                            // as the raw text.
                            if (!char.IsControl(chars[k])) chars[k] = '\u200B';   // zero-width space
                        }
                    }
                    catch { }
                }
                return chars == null ? text : new string(chars);
            }
            catch
            {
                // Any COM failure while walking revisions falls back to the unmasked text.
                return text;
            }
        }

        // True when `range` overlaps a deleted (tracked-but-deleted) revision.
        private static bool IsInDeletedRevision(Word.Range range)
        {
            try
            {
                // Returning true on the first deletion inside the range lets the whole-word finds
                // skip hits that exist only as tracked deletions, matching the masked snapshot in
                // which such words were never counted.
                Word.Revisions revs = range.Revisions;
                if (revs == null || revs.Count == 0) return false;
                foreach (Word.Revision rev in revs)
                    if (rev.Type == Word.WdRevisionType.wdRevisionDelete) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rescan that drops the current selection: the index is reset to -1 before the scan and
        /// the pane shows the new list unselected.
        /// </summary>
        public void RefreshIssuesWithoutSelection(Word.Document doc)
        {
            StartIssueScan(doc, false);
        }

        /// <summary>
        /// Rescan that, after the results arrive, tries to reselect the issue the user had
        /// explicitly selected, matched by word and live start.
        /// </summary>
        public void RefreshIssuesAndShowCurrent(Word.Document doc)
        {
            StartIssueScan(doc, true);
        }

        /// <summary>
        /// Scan pipeline: cancel the previous scan, take a new token and version, snapshot text and
        /// paragraphs on the UI thread, run FindAllIssuesInText on the thread pool, then accept the
        /// results only if this scan is still current and the document text still equals the
        /// snapshot. Any failure while taking the snapshot ends the scan silently.
        /// </summary>
        private async void StartIssueScan(Word.Document doc, bool keepCurrentSelection) {
            if (doc == null) return;
            CancelPendingScan();
            // Read right after CancelPendingScan, so this scan owns the fresh source and the next
            // CancelPendingScan cancels exactly this token.
            CancellationTokenSource cts = _scanCts;
            CancellationToken token = cts.Token;
            // Version captured now and compared after the await to detect a newer scan.
            int scanVersion = Interlocked.Increment(ref _scanVersion);
            string snapshotText;
            List<ParagraphContext> paragraphContexts;
            DocumentIdentity docIdentity;
            try {
                // Raw and masked texts are both kept: masking keeps the length, so the paragraph
                // boundaries computed on the masked text also hold for the raw text used in the
                // offset probe.
                string rawText = doc.Content.Text ?? string.Empty;
                snapshotText = MaskDeletedRevisions(doc, rawText);
                docIdentity = CaptureDocumentIdentity(doc);
                paragraphContexts = CaptureParagraphContexts(doc, snapshotText, rawText);
            }
            catch { return; }
            // The anchor (live start and word) must be taken before the new results replace the
            // list, because the old issue object is gone afterwards.
            SelectedIssueAnchor anchor = keepCurrentSelection ? GetSelectedIssueAnchor() : null;
            // Without keeping the selection, the index is cleared now, so the pane shows no
            // current issue while the scan runs.
            if (!keepCurrentSelection) { _currentIssueIndex = -1; _issueExplicitlySelected = false; }
            bool ignoreCapitalized = false, ignoreSoftCapitalized = false;
            CheckerPane paneUi = Globals.ThisAddIn.GetActiveCheckerControl();
            // The pane's capital-letter options are read here on the UI thread and passed by value
            // to the worker.
            if (paneUi != null) { paneUi.SetScanningState(true); ignoreCapitalized = paneUi.IgnoreCapitalizedEnabled; ignoreSoftCapitalized = paneUi.IgnoreSoftCapitalizedEnabled; }
            ResetScanProgress(UiText.T("Tikrinama", "Checking"));
            StartScanProgressTimer();
            // Balanced by the decrement in finally, whichever way the scan ends.
            Interlocked.Increment(ref _scanRunning);
            try {
                // Only values captured above go to the worker; progress comes back through the
                // Interlocked counters polled by the timer.
                List<RawIssue> rawIssues = await Task.Run(() =>
                    FindAllIssuesInText(snapshotText, paragraphContexts, docIdentity, ignoreCapitalized, ignoreSoftCapitalized, token), token);
                // Cancelled or superseded scans return without touching the issue state; the
                // finally block still balances _scanRunning.
                if (token.IsCancellationRequested) return;
                if (scanVersion != _scanVersion) return;
                // AI failure notice: tell the user so they can switch provider/model and re-check.
                string aiErr = SpellChecker.Ai.AiRuntime.TakeLastError();
                // The error recorded by the AI packs is taken once per finished scan; the message
                // says whether remaining sentences were left unmarked (any-language mode) or
                // checked locally.
                if (!string.IsNullOrEmpty(aiErr))
                    MessageBox.Show(UiText.T("AI tikrinimas nepavyko: ", "AI check failed: ") + aiErr +
                        (SpellChecker.Ai.AiSettingsStore.AnyLanguage
                            ? UiText.T("\n\nTikrinimas sustabdytas, jau rastos klaidos paliktos. Netikrinti sakiniai lieka be žymėjimų.",
                                       "\n\nChecking was stopped; the errors found so far are kept. Unchecked sentences have no marks.")
                            : UiText.T("\n\nNepavykusioms pastraipoms naudotas lokalus tikrinimas.",
                                       "\n\nLocal checking was used for the paragraphs that failed.")),
                        "LT-Spelling-1");
                // Verify the document is still the SAME one the scan ran against (not just present).
                Word.Document activeNow = Globals.ThisAddIn.Application.ActiveDocument;
                // The active document must be the one scanned, compared by FullName or, when
                // either side lacks one, by Name.
                if (activeNow == null || !IsSameDocument(activeNow, docIdentity)) return;
                string activeNowText;
                try { activeNowText = MaskDeletedRevisions(activeNow, activeNow.Content.Text ?? string.Empty); }
                catch { return; }
                // Any edit while the worker ran changes the masked text, and the results are
                // discarded because their offsets would no longer match the document.
                if (!string.Equals(snapshotText, activeNowText, StringComparison.Ordinal)) return;
                // Cleared so the writes below reach the state of the document that is active right
                // now, not a state cached before the await.
                InvalidateIssueStateCache();
                _issues = BuildIssuesLightweight(rawIssues);
                if (_issues.Count == 0) { _currentIssueIndex = -1; _issueExplicitlySelected = false; CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl(); if (ui != null) ui.ShowIssues(_issues, -1); return; }
                // Restores only when the user had explicitly selected an issue;
                // ShowCurrentIssue(false) refreshes the pane highlight without moving Word's
                // selection.
                if (keepCurrentSelection && _issueExplicitlySelected) {
                    int restored = ResolveSelectedIndex(anchor);
                    if (restored >= 0) { _currentIssueIndex = restored; ShowCurrentIssue(false); }
                    else { _currentIssueIndex = -1; _issueExplicitlySelected = false; CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl(); if (ui != null) ui.ShowIssues(_issues, -1); }
                } else { _currentIssueIndex = -1; _issueExplicitlySelected = false; CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl(); if (ui != null) ui.ShowIssues(_issues, -1); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) {
                // Unexpected errors are shown in full; cancellation is caught above and stays
                // silent.
                MessageBox.Show(UiText.T("Klaida tikrinant tekstą: ", "Error while checking the text: ") + ex.ToString());
            }
            finally {
                Interlocked.Decrement(ref _scanRunning);
                // Only the scan that is still current stops the progress timer and turns off the
                // scanning state, so a superseded scan finishing late does not hide a newer scan's
                // progress.
                if (scanVersion == _scanVersion) StopScanProgressTimer();
                if (scanVersion == _scanVersion) {
                    CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
                    if (ui != null) ui.SetScanningState(false);
                }
            }
        }

        /// <summary>
        /// Zeroes both counters; the total stays 0 until SetScanProgressTotal knows how many units
        /// there are.
        /// </summary>
        private void ResetScanProgress(string phase) { _scanPhase = phase; Interlocked.Exchange(ref _scanProgressCurrent, 0); Interlocked.Exchange(ref _scanProgressTotal, 0); }
        /// <summary>
        /// Restarts current at 0 with a new total and phase. An AI scan uses it twice: first
        /// 'sending to AI' with the sentence count, then 'checking' with the paragraph count.
        /// </summary>
        private void SetScanProgressTotal(string phase, int total) { _scanPhase = phase; Interlocked.Exchange(ref _scanProgressCurrent, 0); Interlocked.Exchange(ref _scanProgressTotal, total); }
        /// <summary>
        /// Called from the worker and from the parallel AI packs at once, hence Interlocked.Add.
        /// </summary>
        private void AdvanceScanProgress(int byCount) { Interlocked.Add(ref _scanProgressCurrent, byCount); }

        /// <summary>
        /// Polls every 250 ms while a scan runs; the timer is created once and reused for every
        /// scan.
        /// </summary>
        private void StartScanProgressTimer()
        {
            if (_scanProgressTimer == null)
            {
                _scanProgressTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _scanProgressTimer.Tick += (s, e) => PollScanProgress();
            }
            _scanProgressTimer.Start();
        }

        private void StopScanProgressTimer() { if (_scanProgressTimer != null) _scanProgressTimer.Stop(); }

        /// <summary>
        /// Pushes the current phase, count and total to the active pane on each tick; with no pane
        /// there is nothing to update.
        /// </summary>
        private void PollScanProgress()
        {
            CheckerPane paneUi = Globals.ThisAddIn.GetActiveCheckerControl();
            if (paneUi == null) return;
            paneUi.SetScanProgress(_scanPhase, Volatile.Read(ref _scanProgressCurrent), Volatile.Read(ref _scanProgressTotal));
        }

        private static int ComputeWordContentOffset(string wordParagraphText, string snapshotParagraphText) {
            if (string.IsNullOrEmpty(wordParagraphText) || string.IsNullOrEmpty(snapshotParagraphText)) return 0;
            int maxOff = wordParagraphText.Length - 1;
            int probe = Math.Min(snapshotParagraphText.Length, 16);
            for (int off = 0; off <= maxOff; off++) {
                int copy = Math.Min(wordParagraphText.Length - off, probe);
                if (copy <= 0) break;
                if (string.CompareOrdinal(wordParagraphText, off, snapshotParagraphText, 0, copy) == 0) return off;
            }
            int fallback = 0;
            while (fallback < wordParagraphText.Length && char.IsControl(wordParagraphText[fallback])) fallback++;
            return fallback;
        }

        public Word.Range ResolveIssueRangeForApply(Word.Document doc, SpellingIssue issue)
        {
            // Re-resolves a fresh live range: typing since the scan may have made the cached range invalid.
            return ResolveIssueRangeOnDemand(doc, issue);
        }

        // Resolve a stored issue right before it is shown or fixed. Scan-time offsets go stale
        // whenever the document changed afterwards.
        public Word.Range ResolveIssueRangeOnDemand(Word.Document doc, SpellingIssue issue)
        {
            // A blank word cannot be located by any of the strategies below.
            if (doc == null || issue == null || string.IsNullOrWhiteSpace(issue.WrongWord)) return null;

            // Trust the cached range only if the document still agrees: in range AND with the same text.
            try
            {
                // The cached range is trusted only while it lies inside the document, is non-empty
                // and still holds exactly the wrong word; a Duplicate is returned so callers can
                // move or select it without changing the cached range.
                if (issue.IssueRange != null)
                {
                    int docStart = doc.Content.Start;
                    int docEnd = doc.Content.End;
                    if (issue.IssueRange.Start >= docStart &&
                        issue.IssueRange.End <= docEnd &&
                        issue.IssueRange.Start < issue.IssueRange.End &&
                        string.Equals(issue.IssueRange.Text ?? "", issue.WrongWord, StringComparison.Ordinal))
                    {
                        return issue.IssueRange.Duplicate;
                    }
                }
            }
            catch { }

            // Fallback order: the nth whole-word hit in the document by global occurrence index,
            // the nth hit in the stored paragraph, the stored snapshot offset, and for sentence
            // issues the long-text search. Issues with occurrence index -1 skip the first two
            // steps, which return null for negative indices.
            Word.Range resolved = FindNthWholeWordInDocument(doc, issue.WrongWord, issue.GlobalOccurrenceIndex);
            if (resolved == null)
                resolved = FindNthWholeWordInParagraph(doc, issue.ParagraphId, issue.WrongWord, issue.ParagraphOccurrenceIndex);
            if (resolved == null)
                resolved = ResolveIssueRangeByStoredOffset(doc, issue);
            // AI sentence rewrites are often not a whole-word match for the stored snippet; locate
            // the sentence text itself.
            if (resolved == null && AiSuggestionRules.IsSentenceIssue(issue.WrongWord))
                resolved = FindLongTextRange(doc, issue.ParagraphId, issue.WrongWord);

            // A successful resolve is cached on the issue, so the next call takes the cheap cached
            // path while the document keeps that text.
            if (resolved != null)
                issue.IssueRange = resolved.Duplicate;

            return resolved;
        }

        // Locates a long text (an AI sentence issue) first within its paragraph, then in the whole
        // document. Range.Find caps Find.Text at 255 characters, so only a 100-character head seed is
        // searched; from each hit a 100-character tail seed is searched and the covered range is
        // accepted only if its text equals `text` exactly. Seeds containing '^' are refused.
        private static Word.Range FindLongTextRange(Word.Document doc, int paragraphId, string text)
        {
            // Texts shorter than 20 characters are not searched this way; the head seed is at most
            // 100 characters, within Find's 255-character limit.
            if (doc == null || string.IsNullOrEmpty(text) || text.Length < 20) return null;
            string head = text.Length > 100 ? text.Substring(0, 100) : text;
            if (head.IndexOf('^') >= 0) return null;

            var paragraphRanges = new List<Word.Range>();
            // The issue's own paragraph comes first (paragraphs are 1-based), then the whole
            // document, so a repeated sentence elsewhere is used only when its own paragraph has
            // none.
            try { if (paragraphId > 0 && paragraphId <= doc.Paragraphs.Count) paragraphRanges.Add(doc.Paragraphs[paragraphId].Range); } catch { }
            try { paragraphRanges.Add(doc.Content); } catch { }

            foreach (Word.Range scope in paragraphRanges)
            {
                try
                {
                    // A fresh range per scope, because Find.Execute moves the searched range onto
                    // each hit.
                    Word.Range scan = doc.Range(scope.Start, scope.End);
                    Word.Find find = scan.Find;
                    find.ClearFormatting();
                    find.Text = head;
                    find.Forward = true;
                    find.Wrap = Word.WdFindWrap.wdFindStop;
                    find.MatchCase = true;
                    find.MatchWildcards = false;
                    find.MatchWholeWord = false;
                    // Last 100 characters help disambiguate repeated sentence openings.
                    string tail = text.Length > 100 ? text.Substring(text.Length - 100) : text;
                    // '^' is a special-character prefix in Word's Find text, so seeds containing
                    // it are not searched.
                    if (tail.IndexOf('^') >= 0) continue;    // tail seed must also stay wildcard-free
                    int guard = 0;
                    // At most 20 head hits are examined per scope before giving up on that scope.
                    while (find.Execute() && guard++ < 20)
                    {
                        // After a successful Execute, scan covers the head hit, so its Start is
                        // where the candidate sentence begins.
                        int matchStart = scan.Start;
                        // Example: for a 150-character sentence, head covers characters 0–99 and
                        // tail 50–149; the tail is searched from the head hit to the end of the
                        // scope, and the text-equality check below rejects a head and tail that
                        // belong to different sentences.
                        Word.Range tailScan = doc.Range(matchStart, scope.End);
                        Word.Find tailFind = tailScan.Find;
                        tailFind.ClearFormatting();
                        tailFind.Text = tail;
                        tailFind.Forward = true;
                        tailFind.Wrap = Word.WdFindWrap.wdFindStop;
                        tailFind.MatchCase = true;
                        tailFind.MatchWildcards = false;
                        tailFind.MatchWholeWord = false;
                        if (tailFind.Execute())
                        {
                            Word.Range full = doc.Range(matchStart, tailScan.End);
                            if (string.Equals(full.Text ?? "", text, StringComparison.Ordinal)) return full;
                        }
                        // Head didn't complete at this spot — resume the head search just after it.
                        scan.SetRange(matchStart + 1, scope.End);
                        find = scan.Find;
                        find.ClearFormatting();
                        find.Text = head;
                        find.Forward = true;
                        find.Wrap = Word.WdFindWrap.wdFindStop;
                        find.MatchCase = true;
                        find.MatchWildcards = false;
                        find.MatchWholeWord = false;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a live position from scan data: live paragraph start + offset of the snapshot
        /// text in the live paragraph + offset of the word in the paragraph snapshot. Example:
        /// ParagraphWordStart 200, WordContentOffset 1, Start 57, ParagraphTextStart 50 gives 208
        /// up to 208 plus the word length; accepted only inside the stored paragraph bounds and
        /// only if the text there is exactly the word.
        /// </summary>
        private static Word.Range ResolveIssueRangeByStoredOffset(Word.Document doc, SpellingIssue issue)
        {
            if (doc == null || issue == null || string.IsNullOrWhiteSpace(issue.WrongWord)) return null;

            int localOffset = issue.Start - issue.ParagraphTextStart;
            if (localOffset < 0) return null;

            int start = issue.ParagraphWordStart + issue.WordContentOffset + localOffset;
            int end = start + issue.WrongWord.Length;

            try
            {
                if (start < issue.ParagraphWordStart || end > issue.ParagraphWordEnd)
                    return null;

                Word.Range candidate = doc.Range(start, end);
                if (string.Equals(candidate.Text ?? "", issue.WrongWord, StringComparison.Ordinal))
                    return candidate.Duplicate;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Converts raw issues one to one into pane issues, skipping null or blank words and
        /// keeping scan order. No ranges are set; they are resolved on demand. SuggestionsLoaded
        /// copies SuggestionsFinal, so local findings are marked for a later suggestion lookup such
        /// as the one in ApplyAllIssues.
        /// </summary>
        private List<SpellingIssue> BuildIssuesLightweight(List<RawIssue> rawIssues)
        {
            var result = new List<SpellingIssue>();
            if (rawIssues == null || rawIssues.Count == 0) return result;

            foreach (var r in rawIssues)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.WrongWord)) continue;

                result.Add(new SpellingIssue
                {
                    WrongWord = r.WrongWord,
                    Suggestions = r.Suggestions ?? new List<string>(),
                    SuggestionsLoaded = r.SuggestionsFinal,
                    Start = r.Start,
                    End = r.End,
                    GlobalOccurrenceIndex = r.GlobalOccurrenceIndex,
                    ParagraphOccurrenceIndex = r.ParagraphOccurrenceIndex,
                    IsFirstInSentence = r.IsFirstInSentence,
                    IsSoftCapitalized = r.IsSoftCapitalized,
                    IsWithinQuote = r.IsWithinQuote,
                    WordContext = r.WordContext,
                    IssueRange = null,
                    ParagraphId = r.ParagraphId,
                    ParagraphWordStart = r.ParagraphWordStart,
                    ParagraphWordEnd = r.ParagraphWordEnd,
                    ParagraphTextStart = r.ParagraphTextStart,
                    WordContentOffset = r.WordContentOffset
                });
            }

            return result;
        }

        /// <summary>
        /// Counts whole-word, case-insensitive, diacritic-sensitive hits from the start of the
        /// document, skipping hits inside tracked deletions, and returns the hit whose 0-based
        /// count equals occurrenceIndex. This matches the scanner, which counts tokens per word
        /// case-insensitively over the masked text.
        /// </summary>
        private static Word.Range FindNthWholeWordInDocument(Word.Document doc, string word, int occurrenceIndex)
        {
            if (doc == null || string.IsNullOrWhiteSpace(word) || occurrenceIndex < 0)
                return null;

            try
            {
                int docStart = doc.Content.Start;
                int docEnd = doc.Content.End;
                Word.Range searchRange = doc.Range(docStart, docEnd);
                int seen = 0;

                Word.Find find = searchRange.Find;
                find.ClearFormatting();
                find.Text = word;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;
                find.MatchCase = false;
                find.MatchWholeWord = true;
                find.MatchWildcards = false;
                find.MatchSoundsLike = false;
                find.MatchAllWordForms = false;
                find.MatchDiacritics = true;

                // Each successful Execute moves searchRange onto the hit, and the next Execute
                // continues after it; with wdFindStop the loop ends at the document end.
                while (find.Execute())
                {
                    if (!IsInDeletedRevision(searchRange))
                    {
                        // Example: occurrenceIndex 2 returns the third live hit; a hit inside a
                        // tracked deletion does not advance the count.
                        if (seen == occurrenceIndex)
                            return searchRange.Duplicate;
                        seen++;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Same counting as FindNthWholeWordInDocument, limited to the paragraph with the 1-based
        /// Id from the scan and matched against the in-paragraph occurrence index.
        /// </summary>
        private static Word.Range FindNthWholeWordInParagraph(Word.Document doc, int paragraphId, string word, int occurrenceIndex)
        {
            if (doc == null || string.IsNullOrWhiteSpace(word) || paragraphId <= 0 || occurrenceIndex < 0)
                return null;

            Word.Paragraph paragraph;
            try
            {
                // A paragraph Id beyond the current paragraph count, for example after paragraphs
                // were deleted, gives null.
                if (paragraphId > doc.Paragraphs.Count)
                    return null;
                paragraph = doc.Paragraphs[paragraphId];
            }
            catch
            {
                return null;
            }

            if (paragraph == null)
                return null;

            Word.Range paragraphRange;
            try { paragraphRange = paragraph.Range; }
            catch { return null; }

            if (paragraphRange == null)
                return null;

            Word.Range searchRange;
            try { searchRange = doc.Range(paragraphRange.Start, paragraphRange.End); }
            catch { return null; }

            int seen = 0;

            try
            {
                Word.Find find = searchRange.Find;
                find.ClearFormatting();
                find.Text = word;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;
                find.MatchCase = false;
                find.MatchWholeWord = true;
                find.MatchWildcards = false;
                find.MatchSoundsLike = false;
                find.MatchAllWordForms = false;
                find.MatchDiacritics = true;

                while (find.Execute())
                {
                    if (!IsInDeletedRevision(searchRange))
                    {
                        if (seen == occurrenceIndex)
                            return searchRange.Duplicate;
                        seen++;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Linear search by 1-based paragraph Id; null when no context has it.
        /// </summary>
        private static ParagraphContext GetParagraphContextById(List<ParagraphContext> contexts, int paragraphId)
        {
            if (contexts == null || contexts.Count == 0) return null;
            for (int i = 0; i < contexts.Count; i++)
            {
                var p = contexts[i];
                if (p != null && p.Id == paragraphId) return p;
            }
            return null;
        }

        private string GetParagraphKey(int index) { return index.ToString(); }

        /// <summary>
        /// Example key: 'Doc1|3' for paragraph 3 of an unsaved document. Keys are positional, so
        /// inserting a paragraph shifts the Ids after it; those keys then meet different text and
        /// the paragraphs are scanned again.
        /// </summary>
        private static string GetParagraphCacheKey(DocumentIdentity docIdentity, ParagraphContext paragraph) {
            if (paragraph == null) return "";
            string docName = "";
            if (docIdentity != null)
            {
                if (!string.IsNullOrWhiteSpace(docIdentity.FullName)) docName = docIdentity.FullName;
                else docName = docIdentity.Name ?? "";
            }
            return docName + "|" + paragraph.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Forgets all paragraph results, so the next scan checks every paragraph from scratch.
        /// </summary>
        public void ClearParagraphIssueCache()
        {
            lock (_paragraphCacheLock)
            {
                _paragraphTextCache.Clear();
                _issuesByParagraph.Clear();
            }
        }

        /// <summary>
        /// Key for the ignore lists and the per-document issue state: FullName, or Name when
        /// FullName is blank or throws, else empty.
        /// </summary>
        private static string GetDocumentKey(Word.Document doc)
        {
            if (doc == null) return "";
            try { if (!string.IsNullOrWhiteSpace(doc.FullName)) return doc.FullName; } catch { }
            try { return doc.Name ?? ""; } catch { }
            return "";
        }

        /// <summary>
        /// Trims non-word characters off both ends of the range text and returns a new range over
        /// what remains. Example: text 'abc, ' at 100 gives 100..103. Null when no word character
        /// remains or any COM call fails.
        /// </summary>
        private static Word.Range CreateExactWordSubRange(Word.Range sourceRange)
        {
            if (sourceRange == null) return null;

            string text;
            try { text = sourceRange.Text ?? string.Empty; }
            catch { return null; }
            if (string.IsNullOrEmpty(text)) return null;

            int start = 0;
            int end = text.Length - 1;

            while (start <= end && !SentenceTokenizer.IsWordChar(text[start])) start++;
            while (end >= start && !SentenceTokenizer.IsWordChar(text[end])) end--;

            if (start > end)
                return null;

            try
            {
                Word.Document doc = sourceRange.Document;
                return doc.Range(sourceRange.Start + start, sourceRange.Start + end + 1);
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the set on first use. A document without a usable key gets null, so an ignore
        /// for it is not recorded. AddIgnoredWord calls this under the dictionary lock.
        /// </summary>
        private HashSet<string> GetIgnoredSet(Word.Document doc)
        {
            string key = GetDocumentKey(doc);
            if (string.IsNullOrWhiteSpace(key)) return null;

            HashSet<string> set;
            if (!_ignoredWordsByDocument.TryGetValue(key, out set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _ignoredWordsByDocument[key] = set;
            }
            return set;
        }

        /// <summary>
        /// Called from the worker thread during scans, hence the lock; lookups are
        /// case-insensitive, so ignoring 'Abc' also hides 'abc'.
        /// </summary>
        private bool IsWordIgnored(Word.Document doc, string word)
        {
            if (doc == null || string.IsNullOrWhiteSpace(word)) return false;
            string key = GetDocumentKey(doc);
            HashSet<string> set;
            lock (_ignoredWordsByDocument) return _ignoredWordsByDocument.TryGetValue(key, out set) && set.Contains(word);
        }

        private void AddIgnoredWord(Word.Document doc, string word)
        {
            if (doc == null || string.IsNullOrWhiteSpace(word)) return;
            // The background scan reads the ignore list, so it is changed under the same lock.
            lock (_ignoredWordsByDocument)
            {
                HashSet<string> set = GetIgnoredSet(doc);
                if (set != null) set.Add(word);
            }
        }

        /// <summary>
        /// Adds the word to the document's ignore list and removes every listed issue with the same
        /// word in any casing. The index then points at whatever now occupies that position,
        /// clamped to the last issue, and it is selected in the document.
        /// </summary>
        public void IgnoreAllIssuesAt(int index)
        {
            if (_issues == null || index < 0 || index >= _issues.Count) return;
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            if (doc == null) return;
            SpellingIssue cur = _issues[index];
            if (cur == null || string.IsNullOrWhiteSpace(cur.WrongWord)) return;
            string wordToIgnore = cur.WrongWord;
            AddIgnoredWord(doc, wordToIgnore);
            // The list is changed in place, so the pane sees the removal on the next ShowIssues
            // call.
            _issues.RemoveAll(issue => issue != null &&
                string.Equals(issue.WrongWord, wordToIgnore, StringComparison.OrdinalIgnoreCase));
            if (_issues.Count == 0)
            {
                _currentIssueIndex = -1; _issueExplicitlySelected = false;
                CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
                if (ui != null) ui.ShowIssues(_issues, -1);
                return;
            }
            if (index >= _issues.Count) index = _issues.Count - 1;
            _currentIssueIndex = index; _issueExplicitlySelected = true;
            ShowCurrentIssue(true);
        }

        /// <summary>
        /// True when [start, end) lies entirely inside one span. The early break requires spans
        /// sorted by Start: once a span begins after end, no later span can contain the token.
        /// </summary>
        private static bool IsInsideIgnoredSpan(List<TextSpan> spans, int start, int end)
        {
            if (spans == null || spans.Count == 0) return false;
            for (int i = 0; i < spans.Count; i++)
            {
                TextSpan span = spans[i];
                if (span == null) continue;
                if (start >= span.Start && end <= span.End) return true;
                if (span.Start > end) break;
            }
            return false;
        }

        /// <summary>
        /// Captured on the UI thread before the scan so the worker and the acceptance check compare
        /// against the same names.
        /// </summary>
        private static DocumentIdentity CaptureDocumentIdentity(Word.Document doc)
        {
            if (doc == null) return null;
            string fullName = "";
            string name = "";
            try { fullName = doc.FullName ?? ""; } catch { }
            try { name = doc.Name ?? ""; } catch { }
            return new DocumentIdentity { FullName = fullName, Name = name };
        }

        /// <summary>
        /// Compares FullName when both sides have one, otherwise Name, both case-insensitively; a
        /// null side never matches.
        /// </summary>
        private static bool IsSameDocument(Word.Document doc, DocumentIdentity identity) {
            if (doc == null || identity == null) return false;
            string fullName = "";
            string name = "";
            try { fullName = doc.FullName ?? ""; } catch { }
            try { name = doc.Name ?? ""; } catch { }
            if (!string.IsNullOrWhiteSpace(identity.FullName) && !string.IsNullOrWhiteSpace(fullName))
                return string.Equals(identity.FullName, fullName, StringComparison.OrdinalIgnoreCase);
            return string.Equals(identity.Name ?? "", name ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pairs Word paragraph i with snapshot slice i-1 by position, up to the shorter count.
        /// Each context gets the snapshot bounds, the live Word bounds, the offset of the snapshot
        /// text inside the live paragraph text and the list flags. A paragraph whose COM calls
        /// throw is left out, so Ids can have gaps.
        /// </summary>
        private static List<ParagraphContext> CaptureParagraphContexts(Word.Document doc, string snapshotText, string rawText = null) {
            var result = new List<ParagraphContext>();
            if (doc == null) return result;
            if (snapshotText == null) snapshotText = string.Empty;

            var snapshotParagraphs = SplitSnapshotParagraphs(snapshotText);
            Word.Paragraphs paragraphs = null;
            try {
                paragraphs = doc.Paragraphs;
                if (paragraphs == null) return result;
                int total = Math.Min(paragraphs.Count, snapshotParagraphs.Count);
                for (int i = 1; i <= total; i++) {
                    Word.Range range = null;
                    try {
                        range = paragraphs[i].Range;
                        bool isListItem = false;
                        bool isBulletList = false;
                        bool isNumberedList = false;
                        try {
                            Word.ListFormat lf = range.ListFormat;
                            if (lf != null) {
                                Word.WdListType lt = lf.ListType;
                                // Any list formatting makes a list item; list items skip the
                                // capital-letter checks during the local scan.
                                isListItem = lt != Word.WdListType.wdListNoNumbering;
                                isBulletList = lt == Word.WdListType.wdListBullet;
                                isNumberedList = lt == Word.WdListType.wdListSimpleNumbering
                                    || lt == Word.WdListType.wdListOutlineNumbering
                                    || lt == Word.WdListType.wdListMixedNumbering;
                            }
                        } catch { }

                        var snapshotParagraph = snapshotParagraphs[i - 1];
                        string snapshotSlice = "";
                        string paragraphTextNow = "";
                        try {
                            // The raw slice is used when the lengths agree, because the live
                            // paragraph text still contains tracked deletions that the masked
                            // slice has replaced.
                            string srcForSlice = (rawText != null && rawText.Length == snapshotText.Length) ? rawText : snapshotText;
                            snapshotSlice = srcForSlice.Substring(snapshotParagraph.Item1, snapshotParagraph.Item2 - snapshotParagraph.Item1);
                        } catch { snapshotSlice = ""; }
                        try { paragraphTextNow = range.Text ?? ""; } catch { paragraphTextNow = ""; }
                        // Recorded per paragraph so later position mapping can add it to the live
                        // paragraph start.
                        int wordContentOffset = ComputeWordContentOffset(paragraphTextNow, snapshotSlice);

                        result.Add(new ParagraphContext {
                            Id = i,
                            Start = snapshotParagraph.Item1,
                            End = snapshotParagraph.Item2,
                            WordStart = range.Start,
                            WordEnd = range.End,
                            WordContentOffset = wordContentOffset,
                            IsListItem = isListItem,
                            IsBulletList = isBulletList,
                            IsNumberedList = isNumberedList
                        });
                    } catch { }
                }
            } catch { }
            return result;
        }

        /// <summary>
        /// Splits at '\r', which stays in its paragraph, and at the SpecialCharacterMapper.FF
        /// character, which belongs to no paragraph. Example: 'ab\rcd', that character, then 'ef'
        /// give (0,3), (3,5), (6,8). An empty text gives one empty paragraph (0,0).
        /// </summary>
        private static List<Tuple<int, int>> SplitSnapshotParagraphs(string snapshotText) {
            var result = new List<Tuple<int, int>>();
            if (snapshotText == null) snapshotText = string.Empty;

            int paragraphStart = 0;
            int i = 0;
            while (i < snapshotText.Length) {
                char c = snapshotText[i];
                if (c == SpecialCharacterMapper.FF) {
                    if (paragraphStart < i) result.Add(Tuple.Create(paragraphStart, i));
                    paragraphStart = i + 1;
                }
                else if (c == '\r') { result.Add(Tuple.Create(paragraphStart, i + 1)); paragraphStart = i + 1; }
                i++;
            }
            if (paragraphStart < snapshotText.Length) {
                result.Add(Tuple.Create(paragraphStart, snapshotText.Length));
            } else if (snapshotText.Length == 0) {
                result.Add(Tuple.Create(0, 0));
            }
            return result;
        }

        /// <summary>
        /// Half-open search over [Start, End). An offset exactly at the last paragraph's End still
        /// maps to that paragraph, so a position at the very end of the text is not lost.
        /// </summary>
        private static ParagraphContext GetParagraphContextAt(List<ParagraphContext> contexts, int textOffset) {
            if (contexts == null || contexts.Count == 0) return null;
            for (int i = 0; i < contexts.Count; i++) {
                ParagraphContext p = contexts[i];
                if (p == null) continue;
                if (textOffset >= p.Start && textOffset < p.End) return p;
            }
            if (textOffset >= 0) {
                ParagraphContext last = contexts[contexts.Count - 1];
                if (last != null && textOffset == last.End) return last;
            }
            return null;
        }

        /// <summary>
        /// Only an explicitly selected issue that resolves to a live range right now yields an
        /// anchor; any other case gives null and the rescan shows the list unselected.
        /// </summary>
        private SelectedIssueAnchor GetSelectedIssueAnchor() {
            if (!_issueExplicitlySelected) return null;
            if (_issues == null || _currentIssueIndex < 0 || _currentIssueIndex >= _issues.Count) return null;
            SpellingIssue cur = _issues[_currentIssueIndex];
            if (cur == null) return null;
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            if (doc == null) return null;
            Word.Range range = ResolveIssueRangeOnDemand(doc, cur);
            if (range == null) return null;
            return new SelectedIssueAnchor { Start = range.Start, WrongWord = cur.WrongWord };
        }

        private int ResolveSelectedIndex(SelectedIssueAnchor anchor) {
            if (anchor == null || _issues == null || _issues.Count == 0) return -1;
            for (int i = 0; i < _issues.Count; i++) {
                SpellingIssue it = _issues[i];
                if (it == null) continue;
                // Restores the selection by the same word, case-insensitively, at the same live
                // start; the rebuilt issues have no range yet, so each is resolved here.
                if (!string.Equals(it.WrongWord, anchor.WrongWord, StringComparison.OrdinalIgnoreCase)) continue;
                // Resolving fills each candidate's cached range, so later lookups of the same
                // issues are cheaper.
                Word.Range range = ResolveIssueRangeOnDemand(Globals.ThisAddIn.Application.ActiveDocument, it);
                if (range == null) continue;
                try { if (range.Start == anchor.Start) return i; } catch { }
            }
            return -1;
        }

        /// <summary>
        /// Bounds-checked access for the pane; null when the index is out of range.
        /// </summary>
        public SpellingIssue GetIssueAt(int index) {
            if (_issues == null || index < 0 || index >= _issues.Count) return null;
            return _issues[index];
        }

        public int GetIssueCount() { return _issues == null ? 0 : _issues.Count; }

        /// <summary>
        /// Three passes: load missing suggestions, resolve every word issue's live range before any
        /// edit, then replace. Resolving first matters because each replacement changes lengths;
        /// Word ranges move with edits, and the text check in the last pass skips any range that no
        /// longer holds the word. Returns the number of replacements made.
        /// </summary>
        public int ApplyAllIssues(Word.Document doc)
        {
            if (doc == null || _issues == null || _issues.Count == 0) return 0;

            if (Globals.ThisAddIn.IsSpellCheckerReady)
            {
                foreach (var issue in _issues)
                {
                    // Local findings are checked again with up to 8 suggestions under the spell
                    // lock and the results appended to the issue's own list; a failure leaves that
                    // issue unchanged.
                    if (issue.SuggestionsLoaded) continue;
                    try
                    {
                        SpellCheckResponse response;
                        lock (_spellLock)
                        {
                            response = Globals.ThisAddIn.SpellService.CheckWord(
                                issue.WrongWord, maxSuggestions: 8,
                                isFirstInSentence: issue.IsFirstInSentence,
                                softCapital: issue.IsSoftCapitalized,
                                isWithinQuote: issue.IsWithinQuote,
                                context: issue.WordContext);
                        }
                        foreach (var s in response.Suggestions)
                            issue.Suggestions.Add(s.Word);
                        issue.SuggestionsLoaded = true;
                    }
                    catch { }
                }
            }

            // Sentence-level issues are skipped; only word issues are applied in bulk.
            var resolvedPairs = new List<KeyValuePair<SpellingIssue, Word.Range>>();
            foreach (var issue in _issues)
            {
                // Issues without a primary suggestion are left as they are.
                if (string.IsNullOrEmpty(issue.PrimarySuggestion)) continue;
                if (AiSuggestionRules.IsSentenceIssue(issue.WrongWord)) continue;
                Word.Range liveRange = ResolveIssueRangeOnDemand(doc, issue);
                if (liveRange != null)
                    resolvedPairs.Add(new KeyValuePair<SpellingIssue, Word.Range>(issue, liveRange));
            }

            int count = 0;
            foreach (var pair in resolvedPairs)
            {
                var issue = pair.Key;
                Word.Range range = pair.Value;

                try
                {
                    // Text equality guards against applying to stale ranges.
                    if (!string.Equals(range.Text ?? "", issue.WrongWord, StringComparison.Ordinal))
                        continue;

                    // Noted before the edit, because NoteSentenceFixed reads the paragraph's live
                    // text and needs the wrong word still at its scanned place to find the
                    // sentence.
                    NoteSentenceFixed(doc, issue, issue.PrimarySuggestion);
                    ApplySuggestionToRange(range, issue.PrimarySuggestion);
                    count++;
                }
                catch
                {
                    continue;
                }
            }

            return count;
        }

        /// <summary>
        /// Finds the sentence around the issue in the paragraph's live text and reports its text to
        /// the AI runtime as replaced. It works only while the paragraph still holds the wrong word
        /// at the scanned offset, so it must run before the replacement; on any mismatch or error
        /// nothing is reported. Off mode never reports.
        /// </summary>
        public void NoteSentenceFixed(Word.Document doc, SpellingIssue issue, string suggestion)
        {
            try
            {
                // Off mode (local only) never caches whole-sentence verdicts.
                if (doc == null || issue == null || string.IsNullOrEmpty(suggestion) || AiSettingsStore.EffectiveMode == AiMode.Off || issue.ParagraphId <= 0)
                    return;

                // doc.Paragraphs is 1-based, the same numbering as ParagraphId.
                string paragraphText = doc.Paragraphs[issue.ParagraphId].Range.Text ?? "";
                if (issue.WordContentOffset < 0 || issue.WordContentOffset > paragraphText.Length)
                    return;

                // The text before WordContentOffset is cut off and paragraph and cell end marks
                // are trimmed, so offsets line up with the snapshot paragraph text.
                string content = paragraphText.Substring(issue.WordContentOffset)
                    .TrimEnd(new[] { '\r', '\n', '\a' });
                // Example: Start 57 and ParagraphTextStart 50 put the word at 7 in content; with a
                // 5-letter word, content 7..12 must equal it.
                int localStart = issue.Start - issue.ParagraphTextStart;
                int localEnd = localStart + issue.WrongWord.Length;
                if (localStart < 0 || localEnd > content.Length ||
                    !string.Equals(content.Substring(localStart, issue.WrongWord.Length),
                                   issue.WrongWord, StringComparison.Ordinal))
                    return;

                foreach (var span in SpellChecker.TextAnalysis.SentenceTokenizer.SplitParagraphIntoSentences(content))
                {
                    // Sentence spans are [Key, Value) in content coordinates; the first span that
                    // fully contains the word is reported.
                    if (localStart < span.Key || localEnd > span.Value)
                        continue;

                    string sentenceBefore = content.Substring(span.Key, span.Value - span.Key);
                    SpellChecker.Ai.AiRuntime.NoteSentenceReplaced(sentenceBefore);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Plain suggestions replace the range text. A delete suggestion removes the range plus one
        /// adjacent space, preferring the space after it, so no double space remains. Example: in
        /// 'a bb c', deleting 'bb' at 2..4 removes 2..5 and leaves 'a c'.
        /// </summary>
        public static void ApplySuggestionToRange(Word.Range range, string suggestion)
        {
            if (!SpellChecker.Ai.AiSuggestionRules.IsDelete(suggestion))
            {
                range.Text = suggestion;
                return;
            }

            Word.Range extended = range.Duplicate;
            try
            {
                Word.Document doc = range.Document;
                if (doc.Range(range.End, range.End + 1).Text == " ") extended.End = range.End + 1;
                else if (range.Start > 0 && doc.Range(range.Start - 1, range.Start).Text == " ") extended.Start = range.Start - 1;
            }
            catch { }
            extended.Delete();
        }

        /// <summary>
        /// Removes only this one listed issue, yet adds its word to the ignore list, so the next
        /// scan hides every occurrence of it.
        /// </summary>
        public void IgnoreIssueAt(int index)
        {
            if (_issues == null || index < 0 || index >= _issues.Count) return;
            Word.Document doc = Globals.ThisAddIn.Application.ActiveDocument;
            SpellingIssue current = _issues[index];
            if (current != null && doc != null) AddIgnoredWord(doc, current.WrongWord);
            _issues.RemoveAt(index);

            // An emptied list clears the selection and shows the empty list.
            if (_issues.Count == 0)
            {
                _currentIssueIndex = -1;
                _issueExplicitlySelected = false;
                CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
                if (ui != null) ui.ShowIssues(_issues, -1);
                return;
            }

            // The next issue moves into the removed one's place; after removing the last one, the
            // new last issue is selected.
            if (index >= _issues.Count) index = _issues.Count - 1;
            _currentIssueIndex = index;
            _issueExplicitlySelected = true;
            ShowCurrentIssue(true);
        }

        /// <summary>
        /// Without an explicit selection it starts at the first issue; otherwise it advances and
        /// wraps to 0 after the last one.
        /// </summary>
        public void ShowNextIssueFromList()
        {
            if (_issues == null || _issues.Count == 0) {
                _currentIssueIndex = -1; _issueExplicitlySelected = false;
                CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
                if (ui != null) ui.ShowIssues(new List<SpellingIssue>(), -1);
                return;
            }
            if (!_issueExplicitlySelected) { _currentIssueIndex = 0; _issueExplicitlySelected = true; }
            else {
                _currentIssueIndex++;
                if (_currentIssueIndex >= _issues.Count) _currentIssueIndex = 0;
            }
            ShowCurrentIssue(true);
        }

        /// <summary>
        /// Out-of-range indices are ignored; a valid one becomes the explicit selection and is
        /// selected in the document.
        /// </summary>
        public void SelectIssueAtIndex(int index)
        {
            if (_issues == null || _issues.Count == 0) return;
            if (index < 0 || index >= _issues.Count) return;
            _currentIssueIndex = index;
            _issueExplicitlySelected = true;
            ShowCurrentIssue(true);
        }

        /// <summary>
        /// Also replaces a null list of the active document with an empty one.
        /// </summary>
        public void ClearCurrentIssueSelection() {
            _currentIssueIndex = -1;
            _issueExplicitlySelected = false;
            if (_issues == null) _issues = new List<SpellingIssue>();
            CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl(); if (ui != null) ui.ClearSelectedIssue();
        }

        // Self-heal a stale issue list: when the user picks an issue whose saved offsets no
        // longer match the document, silently re-run the scan once. The _scanRunning guard plus
        // the per-document attempt flag keep this to at most one rescan per document state.
        // The flag clears the moment an issue highlights successfully.
        private bool _selectionHealAttempted
        {
            // Stored per document in its DocIssueState.
            get { return ActiveIssueState().HealAttempted; }
            set { ActiveIssueState().HealAttempted = value; }
        }

        private void HealStaleIssueList(Word.Document doc, SpellingIssue issue, string reason)
        {
            // Logged whether or not a rescan follows, with the active mode and model.
            AiLog.Write("Klaidos '" + (issue != null ? issue.WrongWord : "?") + "' nepavyko parinkti tekste (" + reason + "), režimas=" +
                SpellChecker.Ai.AiSettingsStore.EffectiveMode + ", modelis=" + SpellChecker.Ai.AiSettingsStore.Model +
                (_selectionHealAttempted ? " – perskenavimas jau bandytas" : " – paleidžiamas perskenavimas"));
            // No rescan if one was already tried for this document, with no document, or while any
            // scan is running. The flag is set before starting, so a rescan that still finds stale
            // issues does not loop.
            if (_selectionHealAttempted || doc == null || Interlocked.CompareExchange(ref _scanRunning, 0, 0) != 0)
                return;
            _selectionHealAttempted = true;
            try { RefreshIssuesAndShowCurrent(doc); }
            catch { }
        }

        // Goes to the current issue without re-scanning: resolves the issue's live range on
        // demand, updates the pane highlight and, if requested, selects it in the document.
        private void ShowCurrentIssue(bool selectInDocument)
        {
            // With nothing current the pane is shown an empty list.
            if (_issues == null || _issues.Count == 0 || _currentIssueIndex < 0 || _currentIssueIndex >= _issues.Count)
            {
                CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
                if (ui != null) ui.ShowIssues(new List<SpellingIssue>(), -1);
                return;
            }

            SpellingIssue current = _issues[_currentIssueIndex];
            var app = Globals.ThisAddIn.Application;
            Word.Document document = app.ActiveDocument;
            if (document == null) return;
            // CompareExchange with equal values only reads the counter; it is used here as an
            // atomic read.
            bool issueScanBusy = Interlocked.CompareExchange(ref _scanRunning, 0, 0) != 0;
            if (issueScanBusy) AiLog.Write("Klaidos '" + current.WrongWord + "' žymėjimas skenavimo metu (sąraše " + _issues.Count + ")");

            Word.Range selectionRange = ResolveIssueRangeOnDemand(document, current);
            bool liveRange = selectionRange != null;
            // An issue that cannot be found in the document goes to the self-heal path instead of
            // being shown.
            if (!liveRange)
            {
                HealStaleIssueList(document, current, "vieta nerasta");
                return;
            }

            // Refuse to apply if the range is out of bounds or zero-length.
            bool safeRange = true;
            try
            {
                int docStart = document.Content.Start;
                int docEnd = document.Content.End;
                // Zero-length or out-of-document ranges are treated like unresolved ones and go to
                // the self-heal path.
                if (selectionRange.Start < docStart || selectionRange.End > docEnd || selectionRange.Start >= selectionRange.End)
                    safeRange = false;
            }
            catch { safeRange = false; }

            if (!safeRange)
            {
                HealStaleIssueList(document, current, "neteisingas Range");
                return;
            }

            // Issue resolved in place — arm the heal flag again for the next stale episode.
            _selectionHealAttempted = false;
            // The pane is made visible before the list is refreshed with the current index.
            Globals.ThisAddIn.SetActiveCheckerPaneVisible(true);
            CheckerPane activeUi = Globals.ThisAddIn.GetActiveCheckerControl();
            if (activeUi != null)
                activeUi.ShowIssues(_issues, _currentIssueIndex);

            if (!selectInDocument)
                return;

            // Fast-path: if the selection already covers the target range, only scroll to it.
            Word.Selection sel = app.Selection;
            if (sel != null)
            {
                try
                {
                    Word.Range cur = sel.Range;
                    // When Word's selection already equals the target, only scrolling is needed,
                    // which avoids firing selection events.
                    if (cur != null && cur.Start == selectionRange.Start && cur.End == selectionRange.End)
                    {
                        try
                        {
                            object ok = true;
                            app.ActiveWindow.ScrollIntoView(selectionRange, ref ok);
                        }
                        catch { }
                        return;
                    }
                }
                catch { }
            }

            // The SetRange below fires selection-change events in Word, which would re-enter the
            // selection handler; suppress those echo events for a short window.
            Globals.ThisAddIn.IgnoreSelectionChangesFor(300);

            try
            {
                Word.Selection selection = app.Selection;
                if (selection == null) return;
                // SetRange moves the selection directly; Range.Select below is the fallback when
                // it throws.
                selection.SetRange(selectionRange.Start, selectionRange.End);
            }
            catch (Exception ex)
            {
                // Fallback: Range.Select().
                if (issueScanBusy) AiLog.Write("SetRange nepavyko skenavimo metu: " + ex.Message);
                // If both ways fail, the failure is logged and scrolling is skipped.
                try { selectionRange.Select(); }
                catch (Exception ex2) { AiLog.Write("Select nepavyko: " + ex2.Message); return; }
            }

            try
            {
                object ok = true;
                app.ActiveWindow.ScrollIntoView(selectionRange, ref ok);
            }
            catch { }
        }

        /// <summary>
        /// Builds issues with live ranges up front. Raw issues are grouped by the paragraph
        /// containing their start and sorted by start; each is located by snapshot offset first,
        /// otherwise by a whole-word find from after the previous hit in that paragraph, retried
        /// from the paragraph start. Issues that cannot be located are dropped, and the result is
        /// sorted by live start.
        /// </summary>
        private List<SpellingIssue> BuildIssuesForDocumentByParagraphFast(
            Word.Document doc,
            List<RawIssue> rawIssues,
            List<ParagraphContext> paragraphContexts,
            string snapshotText
        )
        {
            var result = new List<SpellingIssue>();
            if (doc == null || rawIssues == null || rawIssues.Count == 0) return result;
            if (paragraphContexts == null || paragraphContexts.Count == 0) return result;

            var issuesByParagraph = new Dictionary<int, List<RawIssue>>();
            foreach (var r in rawIssues)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.WrongWord)) continue;
                ParagraphContext pc = GetParagraphContextAt(paragraphContexts, r.Start);
                if (pc == null) continue;

                List<RawIssue> bucket;
                if (!issuesByParagraph.TryGetValue(pc.Id, out bucket))
                {
                    bucket = new List<RawIssue>();
                    issuesByParagraph[pc.Id] = bucket;
                }
                bucket.Add(r);
            }

            Dictionary<int, int> nextSearchByParagraphId = new Dictionary<int, int>();

            foreach (var paragraph in paragraphContexts)
            {
                if (paragraph == null) continue;

                List<RawIssue> pRawIssues;
                if (!issuesByParagraph.TryGetValue(paragraph.Id, out pRawIssues) || pRawIssues == null || pRawIssues.Count == 0)
                    continue;

                // Sorting by start lets the forward searches below move through the paragraph in
                // order.
                pRawIssues.Sort((a, b) => a.Start.CompareTo(b.Start));

                string paragraphSnapshotText = "";
                try
                {
                    int len = paragraph.End - paragraph.Start;
                    if (len > 0 && paragraph.Start >= 0 && paragraph.End <= snapshotText.Length)
                        paragraphSnapshotText = snapshotText.Substring(paragraph.Start, len);
                }
                catch { paragraphSnapshotText = ""; }

                // Shared with TryResolveIssueRangeByParagraphOffset through ref, so a relocated
                // word is searched forward from after the previous issue in the snapshot.
                int localParagraphSearchStart = 0;

                foreach (var raw in pRawIssues)
                {
                    if (raw == null || string.IsNullOrWhiteSpace(raw.WrongWord)) continue;

                    Word.Range range = TryResolveIssueRangeByParagraphOffset(doc, paragraph, paragraphSnapshotText, raw, ref localParagraphSearchStart);
                    if (range == null)
                    {
                        int paragraphSearchStart = paragraph.WordStart;
                        int localNext;
                        if (nextSearchByParagraphId.TryGetValue(paragraph.Id, out localNext))
                            paragraphSearchStart = localNext;
                        range = FindFirstWholeWordRange(doc, raw.WrongWord, paragraphSearchStart, paragraph.WordEnd);
                        // A retry from the paragraph start covers a hit that lies before the
                        // previous one.
                        if (range == null && paragraphSearchStart != paragraph.WordStart)
                            range = FindFirstWholeWordRange(doc, raw.WrongWord, paragraph.WordStart, paragraph.WordEnd);
                        if (range != null) nextSearchByParagraphId[paragraph.Id] = range.End;
                    }

                    if (range == null) continue;

                    result.Add(new SpellingIssue
                    {
                        WrongWord = raw.WrongWord,
                        Suggestions = raw.Suggestions ?? new List<string>(),
                        SuggestionsLoaded = raw.SuggestionsFinal,
                        IssueRange = range.Duplicate,
                        IsFirstInSentence = raw.IsFirstInSentence,
                        IsSoftCapitalized = raw.IsSoftCapitalized
                    });
                }
            }

            // Every issue here has a range, so sorting by live start is always possible.
            result.Sort((a, b) => a.IssueRange.Start.CompareTo(b.IssueRange.Start));
            return result;
        }

        /// <summary>
        /// First whole-word, case-insensitive hit in [searchStart, searchEnd); an empty or inverted
        /// range gives null. Unlike the nth finders, hits inside tracked deletions are not skipped.
        /// </summary>
        private static Word.Range FindFirstWholeWordRange(Word.Document doc, string wrongWord, int searchStart, int searchEnd)
        {
            if (doc == null || string.IsNullOrWhiteSpace(wrongWord)) return null;
            if (searchStart >= searchEnd) return null;

            Word.Range searchRange;
            try
            {
                searchRange = doc.Range(searchStart, searchEnd);
            }
            catch
            {
                return null;
            }

            try
            {
                Word.Find find = searchRange.Find;
                find.ClearFormatting();
                find.Text = wrongWord;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;
                find.MatchCase = false;
                find.MatchWholeWord = true;
                find.MatchWildcards = false;
                find.MatchSoundsLike = false;
                find.MatchAllWordForms = false;
                find.MatchDiacritics = true;

                if (!find.Execute()) return null;
                return searchRange.Duplicate;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the snapshot first: if the word is not at its offset, it is searched ordinally
        /// from localSearchStart. That snapshot position is mapped to Word as WordStart +
        /// WordContentOffset + local offset and accepted only when the live text there is exactly
        /// the word. localSearchStart advances past the word even when the live check fails.
        /// </summary>
        private static Word.Range TryResolveIssueRangeByParagraphOffset(
            Word.Document doc,
            ParagraphContext paragraph,
            string paragraphSnapshotText,
            RawIssue raw,
            ref int localSearchStart)
        {
            if (doc == null || paragraph == null || raw == null) return null;
            if (string.IsNullOrEmpty(paragraphSnapshotText)) return null;

            int localStart = raw.Start - paragraph.Start;
            int length = raw.End - raw.Start;
            if (length <= 0) return null;

            if (localStart < 0 || localStart + length > paragraphSnapshotText.Length)
                return null;

            int actualStart = localStart;
            if (!string.Equals(paragraphSnapshotText.Substring(actualStart, length), raw.WrongWord, StringComparison.Ordinal))
            {
                int relocated = paragraphSnapshotText.IndexOf(raw.WrongWord, Math.Max(0, localSearchStart), StringComparison.Ordinal);
                if (relocated < 0) return null;
                actualStart = relocated;
            }
            localSearchStart = actualStart + raw.WrongWord.Length;

            try
            {
                int candidateStart = paragraph.WordStart + paragraph.WordContentOffset + actualStart;
                int candidateEnd = candidateStart + raw.WrongWord.Length;

                if (candidateStart >= paragraph.WordStart && candidateEnd <= paragraph.WordEnd)
                {
                    Word.Range candidate = doc.Range(candidateStart, candidateEnd);
                    if (string.Equals(candidate.Text ?? "", raw.WrongWord, StringComparison.Ordinal))
                        return candidate.Duplicate;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Worker-thread core of a scan. AI verdicts are fetched first, for all sentences in
        /// AI-only mode or locally flagged sentences in hybrid mode, so the paragraph loop only
        /// reads caches. Each paragraph then comes from the paragraph cache or from
        /// FindIssuesInParagraph. globalOccurrenceByWord runs across all paragraphs in document
        /// order. Keys not seen in this scan are evicted at the end.
        /// </summary>
        private List<RawIssue> FindAllIssuesInText(
            string text,
            List<ParagraphContext> paragraphContexts,
            DocumentIdentity docIdentity,
            bool ignoreCapitalized,
            bool ignoreSoftCapitalized,
            CancellationToken token
        )
        {
            List<RawIssue> result = new List<RawIssue>();
            // Running per-word count over the whole document, case-insensitive, feeding each
            // issue's global occurrence index.
            Dictionary<string, int> globalOccurrenceByWord = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return result;
            if (paragraphContexts == null || paragraphContexts.Count == 0) return result;

            Word.Document doc = null;
            try { doc = Globals.ThisAddIn.Application.ActiveDocument; } catch { }
            // Computed once over the whole snapshot, in absolute text offsets.
            List<TextSpan> ignoredSpans = TextSpan.FindIgnoredSpans(text);
            var activeKeys = new HashSet<string>(StringComparer.Ordinal);
            AiMode scanMode = AiSettingsStore.EffectiveMode;
            bool aiModeComplete = scanMode == AiMode.AiOnly;
            bool hybridMode = scanMode == AiMode.Hybrid;
            // With LM Studio as provider, its state is refreshed synchronously before any AI
            // request is made.
            if ((aiModeComplete || hybridMode) && AiSettingsStore.CurrentProvider == AiProvider.LmStudio)
                SpellChecker.Ai.LmStudioGrammarClient.RefreshBlocking(
                    AiSettingsStore.GetBaseUrl(AiProvider.LmStudio), AiSettingsStore.GetApiKey());
            // The model is read once, so every paragraph of this scan reads and writes the same AI
            // cache entries.
            string aiModel = AiSettingsStore.Model;
            if (aiModeComplete)
                PrefetchAiResults(text, paragraphContexts, docIdentity, AiSettingsStore.GetApiKey(), aiModel, token);
            else if (hybridMode)
                PrefetchHybridAiResults(text, paragraphContexts, docIdentity, AiSettingsStore.GetApiKey(), aiModel, token);
            // Progress restarts here with one unit per paragraph, after the AI prefetch phase.
            SetScanProgressTotal(UiText.T("Tikrinama", "Checking"), paragraphContexts.Count);
            foreach (ParagraphContext paragraph in paragraphContexts)
            {
                // Cancellation is checked once per paragraph; the OperationCanceledException ends
                // the awaited task in StartIssueScan.
                token.ThrowIfCancellationRequested();
                AdvanceScanProgress(1);
                if (paragraph == null) continue;

                int paragraphStart = paragraph.Start;
                int paragraphEnd = paragraph.End;
                if (paragraphStart < 0) paragraphStart = 0;
                if (paragraphEnd > text.Length) paragraphEnd = text.Length;
                if (paragraphEnd < paragraphStart) paragraphEnd = paragraphStart;

                string paragraphText = text.Substring(paragraphStart, paragraphEnd - paragraphStart);
                string paragraphKey = GetParagraphCacheKey(docIdentity, paragraph);
                // In AI-only mode the paragraph verdict is built only from cached sentence
                // verdicts; null means a sentence lacked one outside any-language mode, and the
                // paragraph is then scanned locally.
                AiParagraphResult aiResult =
                    aiModeComplete ? BuildAiResultForParagraph(paragraphText, aiModel) : null;

                // A paragraph without a cache key is scanned every time and never cached.
                if (string.IsNullOrWhiteSpace(paragraphKey))
                {
                    bool hybridIncompleteFallback;
                    List<RawIssue> localIssues = FindIssuesInParagraph(
                        fullText: text,
                        paragraph: paragraph,
                        ignoredSpans: ignoredSpans,
                        doc: doc,
                        globalOccurrenceByWord: globalOccurrenceByWord,
                        ignoreCapitalized: ignoreCapitalized,
                        ignoreSoftCapitalized: ignoreSoftCapitalized,
                        token: token,
                        aiResult: aiResult,
                        hybrid: hybridMode,
                        aiModel: aiModel,
                        hybridIncomplete: out hybridIncompleteFallback);
                    result.AddRange(localIssues);
                    continue;
                }

                // Marks the key as present in this scan, so the eviction pass keeps it.
                activeKeys.Add(paragraphKey);

                bool hasFreshCache = false;
                List<RawIssue> cachedIssues = null;
                lock (_paragraphCacheLock)
                {
                    string cachedText;
                    // Fresh means the cached text equals this paragraph's text exactly and an
                    // issue list exists for the key.
                    if (_paragraphTextCache.TryGetValue(paragraphKey, out cachedText) &&
                        string.Equals(cachedText, paragraphText, StringComparison.Ordinal) &&
                        _issuesByParagraph.TryGetValue(paragraphKey, out cachedIssues))
                    {
                        hasFreshCache = true;
                    }
                }

                if (hasFreshCache && cachedIssues != null)
                {
                    // Cloned so the position updates below do not change the cached copy.
                    List<RawIssue> clonedCached = CloneRawIssues(cachedIssues);
                    // Words ignored since the paragraph was scanned are left out here too.
                    clonedCached.RemoveAll(issue => IsWordIgnored(doc, issue.WrongWord));
                    // Must run before the counting below: the new global index is the number of
                    // occurrences before this paragraph plus the issue's in-paragraph index.
                    RefreshCachedIssuePositions(clonedCached, paragraph, globalOccurrenceByWord);
                    // Cached paragraphs are not tokenized, so their words and phrases are counted here;
                    // otherwise every later paragraph would get a wrong global occurrence index.
                    CountWordOccurrencesInParagraph(text, paragraph, globalOccurrenceByWord);
                    result.AddRange(clonedCached);
                    continue;
                }

                bool hybridIncomplete;
                List<RawIssue> localResult = FindIssuesInParagraph(
                    fullText: text,
                    paragraph: paragraph,
                    ignoredSpans: ignoredSpans,
                    doc: doc,
                    globalOccurrenceByWord: globalOccurrenceByWord,
                    ignoreCapitalized: ignoreCapitalized,
                    ignoreSoftCapitalized: ignoreSoftCapitalized,
                    token: token,
                    aiResult: aiResult,
                    hybrid: hybridMode,
                    aiModel: aiModel,
                    hybridIncomplete: out hybridIncomplete);
                // Incomplete AI or hybrid results are not cached, and removing the key makes the
                // eviction pass drop any older entry for this paragraph as well.
                if ((aiModeComplete && (aiResult == null || aiResult.Incomplete))
                    || (hybridMode && hybridIncomplete))
                    activeKeys.Remove(paragraphKey);   // incomplete results never stick
                else
                    lock (_paragraphCacheLock)
                    {
                        _paragraphTextCache[paragraphKey] = paragraphText;
                        _issuesByParagraph[paragraphKey] = CloneRawIssues(localResult);
                    }
                result.AddRange(localResult);
            }

            // Evict cache entries for paragraphs that were not part of this scan, so the
            // dictionaries do not grow forever.
            lock (_paragraphCacheLock)
            {
                // Keys of paragraphs not seen in this scan, including those left incomplete above.
                var stale = _paragraphTextCache.Keys.Where(k => !activeKeys.Contains(k)).ToList();
                foreach (string k in stale)
                {
                    _paragraphTextCache.Remove(k);
                    _issuesByParagraph.Remove(k);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a paragraph verdict from per-sentence cache entries, shifting each issue's
        /// sentence offsets by the sentence start. Example: a sentence at 40..80 with an issue at
        /// 3..7 gives 43..47 in paragraph coordinates. Sentences with fewer than 2 letters are
        /// skipped. A missing verdict marks the result Incomplete in any-language mode and
        /// otherwise returns null.
        /// </summary>
        private static AiParagraphResult BuildAiResultForParagraph(string paragraphText, string model) {
            var result = new AiParagraphResult { Text = paragraphText };
            foreach (var span in SentenceTokenizer.SplitParagraphIntoSentences(paragraphText))
            {
                string sentence = paragraphText.Substring(span.Key, span.Value - span.Key);
                if (string.IsNullOrWhiteSpace(sentence) || sentence.Count(char.IsLetter) < 2) continue;
                AiParagraphResult unit = null;
                if (!AiRuntime.TryGetCached(model, sentence, out unit))
                {
                    if (AiSettingsStore.AnyLanguage) result.Incomplete = true;   // unchecked — never AI-complete
                    else return null;
                    continue;
                }
                foreach (var ai in unit.Issues)
                {
                    result.Issues.Add(new AiIssue
                    {
                        Word = ai.Word,
                        Start = ai.Start + span.Key,
                        End = ai.End + span.Key,
                        Suggestions = ai.Suggestions
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the distinct sentences of paragraphs without a fresh paragraph cache entry that
        /// also have no AI cache entry for this model, then fetches them in one batch. Paragraphs
        /// with fewer than 2 letters are skipped entirely.
        /// </summary>
        private void PrefetchAiResults(string text, List<ParagraphContext> paragraphContexts, DocumentIdentity docIdentity, string apiKey, string model, CancellationToken token)
        {
            // Per-sentence call model: only sentences of changed/new paragraphs that have no cached
            // AI verdict are sent.
            var pending = new List<string>();
            var queued = new HashSet<string>(StringComparer.Ordinal);
            // Counters used only for the log lines below.
            int totalSentences = 0, cachedSentences = 0;
            foreach (var p in paragraphContexts)
            {
                if (p == null) continue;
                int s = Math.Max(0, p.Start), e = Math.Min(text.Length, p.End);
                if (e <= s) continue;
                string pText = text.Substring(s, e - s);
                if (string.IsNullOrWhiteSpace(pText) || pText.Count(char.IsLetter) < 2) continue;
                string key = GetParagraphCacheKey(docIdentity, p);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    lock (_paragraphCacheLock)
                    {
                        string cached;
                        List<RawIssue> cachedIssues;
                        if (_paragraphTextCache.TryGetValue(key, out cached) &&
                            string.Equals(cached, pText, StringComparison.Ordinal) &&
                            _issuesByParagraph.TryGetValue(key, out cachedIssues))
                            continue;   // fresh paragraph result — no need to ask again
                    }
                }
                foreach (var span in SentenceTokenizer.SplitParagraphIntoSentences(pText))
                {
                    string sentence = pText.Substring(span.Key, span.Value - span.Key);
                    if (string.IsNullOrWhiteSpace(sentence) || sentence.Count(char.IsLetter) < 2) continue;
                    totalSentences++;
                    AiParagraphResult hit = null;
                    if (AiRuntime.TryGetCached(model, sentence, out hit)) { cachedSentences++; continue; }
                    // queued keeps only the first copy of a repeated sentence, so each distinct
                    // sentence is sent once.
                    if (queued.Add(sentence)) pending.Add(sentence);
                }
            }
            if (pending.Count == 0)
            {
                if (totalSentences > 0) AiLog.Write("Tik AI: visi " + totalSentences + " pakeistų/naujų pastraipų sakiniai rasti talpykloje, AI nekviečiamas");
                return;
            }
            AiLog.Write("Tik AI: sakinių iš viso " + totalSentences + ", jau talpykloje " + cachedSentences + ", siunčiama iš naujo " + pending.Count + " (skirtingų: " + queued.Count + ")");
            FetchAndCacheSentences(pending, apiKey, model, token);
        }

        /// <summary>
        /// Runs the local scan once per sentence to decide which sentences need AI: only those with
        /// at least one local issue and no cached AI verdict. It uses throwaway occurrence
        /// dictionaries and passes false for both capital-letter options, so its findings are not
        /// kept; FindIssuesInParagraph scans again later, then hitting the local sentence cache
        /// filled here.
        /// </summary>
        private void PrefetchHybridAiResults(string text, List<ParagraphContext> paragraphContexts, DocumentIdentity docIdentity, string apiKey, string model, CancellationToken token)
        {
            Word.Document doc = null;
            try { doc = Globals.ThisAddIn.Application.ActiveDocument; } catch { }
            List<TextSpan> ignoredSpans = TextSpan.FindIgnoredSpans(text);

            // Only sentences with LOCAL issues that have no cached AI result go out.
            var pending = new List<string>();
            var queued = new HashSet<string>(StringComparer.Ordinal);
            int totalFlagged = 0, cachedFlagged = 0;
            foreach (var paragraph in paragraphContexts)
            {
                token.ThrowIfCancellationRequested();
                if (paragraph == null) continue;
                int pStart = Math.Max(0, paragraph.Start);
                int pEnd = Math.Min(text.Length, paragraph.End);
                if (pEnd <= pStart) continue;
                string paragraphText = text.Substring(pStart, pEnd - pStart);
                if (string.IsNullOrWhiteSpace(paragraphText) || paragraphText.Count(char.IsLetter) < 2) continue;

                string paragraphKey = GetParagraphCacheKey(docIdentity, paragraph);
                if (!string.IsNullOrWhiteSpace(paragraphKey))
                {
                    lock (_paragraphCacheLock)
                    {
                        string cachedText;
                        List<RawIssue> cachedIssues;
                        if (_paragraphTextCache.TryGetValue(paragraphKey, out cachedText) &&
                            string.Equals(cachedText, paragraphText, StringComparison.Ordinal) &&
                            _issuesByParagraph.TryGetValue(paragraphKey, out cachedIssues))
                            continue;   // fresh paragraph result
                    }
                }

                List<TextSpan> phraseSpans = SentenceTokenizer.FindKnownPhraseSpans(paragraphText, 0, paragraphText.Length)
                    .Where(s => !IsInsideIgnoredSpan(ignoredSpans, pStart + s.Start, pStart + s.End))
                    .Cast<TextSpan>().ToList();
                var localByWord = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var localByWordPara = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                bool isWithinQuote = false;
                foreach (var span in SentenceTokenizer.SplitParagraphIntoSentences(paragraphText))
                {
                    string sentence = paragraphText.Substring(span.Key, span.Value - span.Key);
                    if (string.IsNullOrWhiteSpace(sentence) || sentence.Count(char.IsLetter) < 2) continue;
                    var local = ScanSentenceLocally(text, pStart + span.Key, pStart + span.Value,
                        paragraph, doc, ignoredSpans, phraseSpans,
                        false, false, localByWord, localByWordPara, ref isWithinQuote, token);
                    // Sentences without local issues are never sent in hybrid mode.
                    if (local.LocalIssues.Count == 0) continue;   // nothing local here → no AI call
                    totalFlagged++;
                    AiParagraphResult hit = null;
                    // Sentences whose AI verdict is already cached for this model are counted but
                    // not sent again.
                    if (AiRuntime.TryGetCached(model, sentence, out hit)) { cachedFlagged++; continue; }
                    if (queued.Add(sentence)) pending.Add(sentence);
                }
            }
            if (pending.Count == 0)
            {
                AiLog.Write(totalFlagged > 0
                    ? "Hibridinis: visi " + totalFlagged + " lokaliai pažymėti sakiniai rasti talpykloje, AI nekviečiamas"
                    : "Hibridinis skenavimas: lokaliai nieko nepažymėta, AI nekviečiamas");
                return;
            }
            AiLog.Write("Hibridinis: lokaliai pažymėtų sakinių " + totalFlagged + ", jau talpykloje " + cachedFlagged + ", siunčiama iš naujo " + pending.Count + " (skirtingų: " + queued.Count + ")");
            FetchAndCacheSentences(pending, apiKey, model, token);
        }

        // Sends the pending sentences in packs, in parallel, and stores each verdict in the AI cache.
        private void FetchAndCacheSentences(List<string> pending, string apiKey, string model, CancellationToken token)
        {
            if (pending == null || pending.Count == 0) return;
            // Sentences are grouped into packs of up to AiGrammarClient.MaxPackLength, one request
            // per pack.
            var packs = AiGrammarClient.PackParagraphs(pending, AiGrammarClient.MaxPackLength);
            // Progress counts sentences here and advances by each pack's size when it finishes.
            SetScanProgressTotal(UiText.T("Siunčiama AI", "Sending to AI"), pending.Count);
            // A session-fatal error stops the remaining packs from being sent.
            int fatal = 0;
            // LM Studio uses its configured concurrency; other providers send at most 4 packs at
            // once.
            ParallelOptions parallelOpts = new ParallelOptions
            {
                MaxDegreeOfParallelism = AiSettingsStore.CurrentProvider == AiProvider.LmStudio ? AiSettingsStore.GetConcurrency(AiProvider.LmStudio) : 4,
                CancellationToken = token
            };
            try {
            Parallel.ForEach(packs, parallelOpts, pack =>
            {
                // Packs that start after a fatal error or cancellation return at once without a
                // request.
                if (Volatile.Read(ref fatal) != 0 || token.IsCancellationRequested) return;
                try
                {
                    foreach (var kv in AiGrammarClient.CheckPack(pack, apiKey, model, token))
                    {
                        // Lexicon-confirm each verdict against the local dictionary.
                        if (Globals.ThisAddIn.IsSpellCheckerReady)
                            lock (_spellLock) AiSuggestionRules.ApplyLexiconFilter(kv.Value, w => Globals.ThisAddIn.SpellService.GetLexemeIds(w));
                        // Each verdict is stored per model and sentence, which
                        // BuildAiResultForParagraph and the hybrid pass read later.
                        AiRuntime.Store(model, kv.Key, kv.Value);
                    }
                }
                catch (OperationCanceledException) { }
                catch (AiException aiEx)
                {
                    // Errors are recorded for the UI thread, which shows them once after the scan;
                    // a session-fatal one stops the packs that have not started.
                    AiRuntime.RecordError(aiEx.Message);
                    if (aiEx.IsFatalForSession) Interlocked.Exchange(ref fatal, 1);
                }
                catch (Exception ex)
                {
                    AiRuntime.RecordError(ex.Message);
                }
                finally
                {
                    // Runs for every pack that made a request, including failed ones, so the
                    // progress count still reaches its total.
                    AdvanceScanProgress(pack.Count);
                }
            });
            }
            catch (AggregateException) { token.ThrowIfCancellationRequested(); throw; }
            // A cancellation during the fetch surfaces here as OperationCanceledException to the
            // scan.
            token.ThrowIfCancellationRequested();
        }

        private void Ribbon1_LoadMode()
        {
            try
            {
                // The drop-down index is cast from AiMode, so the item order must follow the
                // enum's order: local, hybrid, AI only.
                dropDownMode.SelectedItemIndex = (int)AiSettingsStore.EffectiveMode;
                // The drop-down is disabled only when any-language mode is on and an API key is
                // set.
                dropDownMode.Enabled = !AiSettingsStore.AnyLanguage || !AiSettingsStore.HasApiKey;
            }
            catch { }
        }

        /// <summary>
        /// Same as the load version, but guarded by _suppressModeEvent so the programmatic
        /// selection change is ignored by the handler.
        /// </summary>
        private void SyncModeDropDown()
        {
            try
            {
                _suppressModeEvent = true;
                dropDownMode.SelectedItemIndex = (int)AiSettingsStore.EffectiveMode;
                dropDownMode.Enabled = !AiSettingsStore.AnyLanguage || !AiSettingsStore.HasApiKey;
            }
            catch { }
            finally
            {
                _suppressModeEvent = false;
            }
        }

        private void dropDownMode_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            if (_suppressModeEvent) return;
            // The index is clamped to 0..2 and cast to AiMode; choosing the mode already in effect
            // does nothing.
            AiMode newMode = (AiMode)Math.Max(0, Math.Min(2, dropDownMode.SelectedItemIndex));
            if (newMode == AiSettingsStore.EffectiveMode) return;
            // Hybrid or AI-only without an API key is refused with a message naming the current
            // provider, and the drop-down is reset to the stored mode.
            if (newMode != AiMode.Off && !AiSettingsStore.HasApiKey)
            {
                MessageBox.Show(UiText.T("Hibridiniam ar AI režimui reikia ", "Hybrid or AI mode needs an ") + SpellChecker.Ai.AiModelCatalog.DisplayName(AiSettingsStore.CurrentProvider) + UiText.T(" API rakto. Įveskite jį per „Nustatymai“.", " API key. Enter it under \"Settings\"."), "LT-Spelling-1");
                SyncModeDropDown();
                return;
            }
            // The new mode is stored first, so the rescan started by OnAiConfigurationChanged
            // already uses it.
            AiSettingsStore.SetMode(newMode);
            OnAiConfigurationChanged();
        }

        // Shared side effects for any AI mode/model change: drop the caches and the last error,
        // sync the ribbon and the panes, and re-check the active document.
        private void OnAiConfigurationChanged()
        {
            // Paragraph results depend on the mode and model, so both the paragraph cache and the
            // AI cache are dropped.
            lock (_paragraphCacheLock) { _paragraphTextCache.Clear(); _issuesByParagraph.Clear(); }
            SpellChecker.Ai.AiRuntime.ClearCache();
            SpellChecker.Ai.AiRuntime.TakeLastError();
            SyncModeDropDown();
            // Local capital-letter options only matter when local checking runs, so AI-only mode
            // disables them in every pane.
            bool canLocalOptions = AiSettingsStore.EffectiveMode != AiMode.AiOnly;
            foreach (CheckerPane panel in Globals.ThisAddIn.GetAllCheckerControls())
                panel.SetLocalOptionsAvailable(canLocalOptions);
            Word.Document d = null;
            try { d = Globals.ThisAddIn.Application.ActiveDocument; } catch { }
            // Rescans only when the active document has a pane; the selection is not kept because
            // the results may differ.
            if (Globals.ThisAddIn.GetActiveCheckerControl() != null && d != null) RefreshIssuesWithoutSelection(d);
        }

        private void buttonSettings_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                using (var f = new SettingsForm())
                {
                    IntPtr hwnd = IntPtr.Zero;
                    try { hwnd = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                    if (hwnd != IntPtr.Zero) f.ShowDialog(new WordWindowOwner(hwnd));
                    else f.ShowDialog();
                    // Caches are dropped and the document rechecked only when the settings form
                    // reports a change.
                    if (f.SettingsChanged) OnAiConfigurationChanged();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.T("Klaida atidarant nustatymus: ", "Error opening settings: ") + ex.Message);
            }
        }

        private void buttonHelp_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // Opens the help page in the default browser, passing the UI language as a query
                // value.
                Process.Start(new ProcessStartInfo("https://help.example/help.html?lang=" + (UiText.English ? "en" : "lt")) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.T("Nepavyko atidaryti pagalbos: ", "Could not open help: ") + ex.Message);
            }
        }

        private void buttonLicense_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // Same owner handling as the licence gate: Word's main window when available, else
                // no owner.
                using (var f = new LicenseForm())
                {
                    IntPtr hwnd = IntPtr.Zero;
                    try { hwnd = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                    if (hwnd != IntPtr.Zero) f.ShowDialog(new WordWindowOwner(hwnd));
                    else f.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.T("Klaida atidarant licencijos langą: ", "Error opening the licence window: ") + ex.Message);
            }
        }

        /// <summary>
        /// Wraps a raw window handle as IWin32Window so WinForms dialogs can take Word's window as
        /// their owner.
        /// </summary>
        private sealed class WordWindowOwner : IWin32Window
        {
            public WordWindowOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Advances globalOccurrenceByWord for a cached paragraph exactly as scanning it would: the
        /// same tokenizer loop and letter test for words, then the known phrases of the paragraph,
        /// one count per occurrence.
        /// </summary>
        private static void CountWordOccurrencesInParagraph(string fullText, ParagraphContext paragraph, Dictionary<string, int> globalOccurrenceByWord)
        {
            if (string.IsNullOrEmpty(fullText) || paragraph == null || globalOccurrenceByWord == null) return;
            int paragraphStart = paragraph.Start;
            int paragraphEnd = paragraph.End;
            if (paragraphStart < 0) paragraphStart = 0;
            if (paragraphEnd > fullText.Length) paragraphEnd = fullText.Length;
            if (paragraphEnd <= paragraphStart) return;

            int i = paragraphStart;
            while (i < paragraphEnd) {
                if (!SentenceTokenizer.IsWordChar(fullText[i])) { i++; continue; }
                int tokenStart = i;
                while (i < paragraphEnd && SentenceTokenizer.IsTokenChar(fullText, tokenStart, i, paragraphEnd)) i++;
                int tokenEnd = i;
                string token = fullText.Substring(tokenStart, tokenEnd - tokenStart);
                if (string.IsNullOrWhiteSpace(token) || !SentenceTokenizer.ContainsLetters(token)) continue;
                int currentGlobal;
                globalOccurrenceByWord.TryGetValue(token, out currentGlobal);
                globalOccurrenceByWord[token] = currentGlobal + 1;
            }
            // Known phrases are counted too, as a scanned paragraph counts them after its words.
            foreach (PhraseSpan phrase in SentenceTokenizer.FindKnownPhraseSpans(fullText, paragraphStart, paragraphEnd)) {
                int currentGlobal;
                globalOccurrenceByWord.TryGetValue(phrase.WrongText, out currentGlobal);
                globalOccurrenceByWord[phrase.WrongText] = currentGlobal + 1;
            }
        }

        /// <summary>
        /// Two paths. With an AI paragraph verdict (AI-only mode), each letter token is counted and
        /// reported only where the AI flagged exactly that span; other AI word issues are reported
        /// at their own spans, sentence issues at theirs. Otherwise each sentence goes through
        /// ScanSentenceLocally; in hybrid mode a cached AI verdict replaces the sentence's local
        /// findings, and a missing one sets hybridIncomplete. Known phrases are appended last.
        /// </summary>
        private List<RawIssue> FindIssuesInParagraph(
            string fullText,
            ParagraphContext paragraph,
            List<TextSpan> ignoredSpans,
            Word.Document doc,
            Dictionary<string, int> globalOccurrenceByWord,
            bool ignoreCapitalized,
            bool ignoreSoftCapitalized,
            CancellationToken token,
            AiParagraphResult aiResult,
            bool hybrid,
            string aiModel,
            out bool hybridIncomplete
        )
        {
            List<RawIssue> result = new List<RawIssue>();
            hybridIncomplete = false;
            if (string.IsNullOrEmpty(fullText) || paragraph == null) return result;
            if (globalOccurrenceByWord == null)
                globalOccurrenceByWord = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // In-paragraph counts start from zero for every paragraph.
            Dictionary<string, int> paragraphOccurrenceByWord = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            int paragraphStart = paragraph.Start;
            int paragraphEnd = paragraph.End;
            if (paragraphStart < 0) paragraphStart = 0;
            if (paragraphEnd > fullText.Length) paragraphEnd = fullText.Length;
            if (paragraphEnd <= paragraphStart) return result;

            // Known phrases inside ignored spans are dropped; the rest are reported after the
            // tokens, and tokens inside them are skipped.
            List<PhraseSpan> phraseSpans = SentenceTokenizer
                .FindKnownPhraseSpans(fullText, paragraphStart, paragraphEnd)
                .Where(s => !IsInsideIgnoredSpan(ignoredSpans, s.Start, s.End))
                .ToList();
            List<TextSpan> phraseSpansAsTextSpans = phraseSpans.Cast<TextSpan>().ToList();

            if (aiResult != null)
            {
                // AI issues that coincide exactly with a local token are handled in the token loop;
                // the rest are off-token issues anchored at their own span.
                var tokenRanges = new HashSet<long>();
                // Each token span is packed into one long, start in the high 32 bits and end in
                // the low 32. Example: token 100..105 becomes (100 << 32) | 105.
                for (int p = paragraphStart; p < paragraphEnd; )
                {
                    if (!SentenceTokenizer.IsWordChar(fullText[p])) { p++; continue; }
                    int tokenStart = p;
                    while (p < paragraphEnd && SentenceTokenizer.IsTokenChar(fullText, tokenStart, p, paragraphEnd)) p++;
                    if (SentenceTokenizer.ContainsLetters(fullText.Substring(tokenStart, p - tokenStart)))
                        tokenRanges.Add(((long)tokenStart << 32) | (uint)p);
                }
                // Kept: word-level AI issues with suggestions that lie inside the paragraph and
                // whose exact span is not a token. Issues matching a token exactly are handled in
                // the token loop instead.
                var aiIssues = aiResult.Issues.Where(ai =>
                    !AiSuggestionRules.IsSentenceIssue(ai.Word) &&
                    ai.Suggestions != null && ai.Suggestions.Count > 0 &&
                    ai.Start >= 0 && ai.End > ai.Start && paragraphStart + ai.End <= paragraphEnd &&
                    !tokenRanges.Contains(((long)(paragraphStart + ai.Start) << 32) | (uint)(paragraphStart + ai.End))).ToList();

                for (int cursor = paragraphStart; cursor < paragraphEnd; )
                {
                    token.ThrowIfCancellationRequested();
                    if (!SentenceTokenizer.IsWordChar(fullText[cursor]))
                    {
                        cursor++;
                        continue;
                    }

                    int tokenStart = cursor;
                    while (cursor < paragraphEnd && SentenceTokenizer.IsTokenChar(fullText, tokenStart, cursor, paragraphEnd))
                        cursor++;
                    int tokenEnd = cursor;

                    string rawWord = fullText.Substring(tokenStart, tokenEnd - tokenStart);
                    if (string.IsNullOrWhiteSpace(rawWord) || !SentenceTokenizer.ContainsLetters(rawWord)) continue;

                    // Counted before the skip checks, so ignored and skipped words still advance
                    // the occurrence indices, just as Word's find counts every whole-word hit.
                    int globalIndex;
                    globalOccurrenceByWord.TryGetValue(rawWord, out globalIndex);
                    globalOccurrenceByWord[rawWord] = globalIndex + 1;

                    int paragraphIndex;
                    paragraphOccurrenceByWord.TryGetValue(rawWord, out paragraphIndex);
                    paragraphOccurrenceByWord[rawWord] = paragraphIndex + 1;

                    if (IsInsideIgnoredSpan(ignoredSpans, tokenStart, tokenEnd) ||
                        IsInsideIgnoredSpan(phraseSpansAsTextSpans, tokenStart, tokenEnd) ||
                        IsWordIgnored(doc, rawWord) ||
                        SentenceTokenizer.IsEnumerationMarker(fullText, tokenStart, tokenEnd, rawWord) ||
                        SentenceTokenizer.IsKnownAbbreviation(fullText, tokenStart, tokenEnd, rawWord)) continue;

                    // Tokens overlapped by an off-token AI issue are reported through that issue instead.
                    int tokenStartInParagraph = tokenStart - paragraphStart;
                    int tokenEndInParagraph = tokenEnd - paragraphStart;
                    // Both sides are paragraph-relative, as AI issue offsets are.
                    if (aiIssues.Any(o => o.Start < tokenEndInParagraph && o.End > tokenStartInParagraph)) continue;

                    List<string> aiSuggestions = null;
                    // A token the AI did not flag is not reported.
                    if (!aiResult.TryGetSuggestions(tokenStart - paragraphStart, tokenEnd - paragraphStart, out aiSuggestions))
                        continue;

                    result.Add(new RawIssue
                    {
                        WrongWord = rawWord,
                        Suggestions = new List<string>(aiSuggestions),
                        Start = tokenStart,
                        End = tokenEnd,
                        GlobalOccurrenceIndex = globalIndex,
                        ParagraphOccurrenceIndex = paragraphIndex,
                        ParagraphId = paragraph.Id,
                        ParagraphWordStart = paragraph.WordStart,
                        ParagraphWordEnd = paragraph.WordEnd,
                        ParagraphTextStart = paragraph.Start,
                        WordContentOffset = paragraph.WordContentOffset,
                        IsFirstInSentence = false,
                        IsSoftCapitalized = false,
                        IsWithinQuote = false,
                        WordContext = null,
                        SuggestionsFinal = true
                    });
                }

                // Off-token AI issues anchor at their own span.
                foreach (var aiToken in aiIssues)
                {
                    // Paragraph-relative AI offsets converted to absolute snapshot offsets.
                    int tStart = paragraphStart + aiToken.Start, tEnd = paragraphStart + aiToken.End;
                    string tWord = fullText.Substring(tStart, tEnd - tStart);
                    if (IsInsideIgnoredSpan(ignoredSpans, tStart, tEnd) ||
                        IsInsideIgnoredSpan(phraseSpansAsTextSpans, tStart, tEnd) ||
                        IsWordIgnored(doc, tWord)) continue;
                    // Indices of -1 make on-demand resolution skip both whole-word finds and go to
                    // the stored offset.
                    result.Add(new RawIssue
                    {
                        WrongWord = tWord,
                        Suggestions = new List<string>(aiToken.Suggestions),
                        Start = tStart, End = tEnd,
                        GlobalOccurrenceIndex = -1, ParagraphOccurrenceIndex = -1,
                        ParagraphId = paragraph.Id, ParagraphWordStart = paragraph.WordStart,
                        ParagraphWordEnd = paragraph.WordEnd, ParagraphTextStart = paragraph.Start,
                        WordContentOffset = paragraph.WordContentOffset,
                        IsFirstInSentence = false, IsSoftCapitalized = false, IsWithinQuote = false,
                        WordContext = null, SuggestionsFinal = true
                    });
                }
                // Sentence-level issues keep the AI's exact range and replacement.
                foreach (var ai in aiResult.Issues.Where(ai => AiSuggestionRules.IsSentenceIssue(ai.Word)))
                {
                    if (ai.Suggestions == null || ai.Suggestions.Count == 0) continue;
                    // Sentence issues keep the AI's span; on demand they are found by stored
                    // offset or by the long-text search.
                    result.Add(new RawIssue
                    {
                        WrongWord = ai.Word,
                        Suggestions = new List<string>(ai.Suggestions),
                        Start = paragraphStart + ai.Start,
                        End = paragraphStart + ai.End,
                        GlobalOccurrenceIndex = 0,
                        ParagraphOccurrenceIndex = 0,
                        ParagraphId = paragraph.Id,
                        ParagraphWordStart = paragraph.WordStart,
                        ParagraphWordEnd = paragraph.WordEnd,
                        ParagraphTextStart = paragraph.Start,
                        WordContentOffset = paragraph.WordContentOffset,
                        IsFirstInSentence = false,
                        IsSoftCapitalized = false,
                        IsWithinQuote = false,
                        WordContext = null,
                        SuggestionsFinal = true
                    });
                }
            }
            else
            {
                // Quote state carries across the sentences of one paragraph and restarts at each
                // paragraph.
                bool isWithinQuote = false;
                foreach (var sentenceSpan in SentenceTokenizer.SplitParagraphIntoSentences(fullText.Substring(paragraphStart, paragraphEnd - paragraphStart)))
                {
                    token.ThrowIfCancellationRequested();
                    int absSentenceStart = paragraphStart + sentenceSpan.Key;
                    int absSentenceEnd = paragraphStart + sentenceSpan.Value;

                    SentenceScanResult sentenceResult = ScanSentenceLocally(
                        fullText,
                        absSentenceStart,
                        absSentenceEnd,
                        paragraph,
                        doc,
                        ignoredSpans,
                        phraseSpansAsTextSpans,
                        ignoreCapitalized,
                        ignoreSoftCapitalized,
                        globalOccurrenceByWord,
                        paragraphOccurrenceByWord,
                        ref isWithinQuote,
                        token
                    );

                    // Plain local mode takes the local findings as they are.
                    if (!hybrid)
                    {
                        result.AddRange(sentenceResult.LocalIssues);
                        continue;
                    }

                    string sentenceText = fullText.Substring(absSentenceStart, absSentenceEnd - absSentenceStart);

                    AiParagraphResult aiForSentence = null;
                    // Only the cache is read here; the AI requests were made in
                    // PrefetchHybridAiResults.
                    bool aiAvailable = SpellChecker.Ai.AiRuntime.TryGetCached(aiModel, sentenceText, out aiForSentence);

                    // No AI verdict and no local issue: nothing to report and the sentence does
                    // not make the paragraph incomplete.
                    if (!aiAvailable && sentenceResult.LocalIssues.Count == 0)
                        continue;

                    if (aiAvailable)
                    {
                        // Hybrid replaces the local findings of this sentence with the AI's verdict.
                        foreach (var aiIssue in aiForSentence.Issues)
                        {
                            // Skipped: issues with no suggestion list, and sentence issues with an
                            // empty one; a word issue with an empty list is still added.
                            if (aiIssue.Suggestions == null || (aiIssue.Suggestions.Count == 0 && AiSuggestionRules.IsSentenceIssue(aiIssue.Word))) continue;

                            int absStart = absSentenceStart + aiIssue.Start;
                            int absEnd = absSentenceStart + aiIssue.End;

                            // Occurrence indices come from the local token at the exact span, else
                            // from the first token with the same text; with neither they are -1.
                            TokenPosition pos = sentenceResult.Tokens.FirstOrDefault(t => t.Start == absStart && t.End == absEnd) ??
                                                sentenceResult.Tokens.FirstOrDefault(t => string.Equals(t.Text, aiIssue.Word, StringComparison.OrdinalIgnoreCase));

                            result.Add(new RawIssue
                            {
                                WrongWord = aiIssue.Word,
                                Suggestions = new List<string>(aiIssue.Suggestions),
                                Start = absStart,
                                End = absEnd,
                                GlobalOccurrenceIndex = pos != null ? pos.GlobalOccurrenceIndex : -1,
                                ParagraphOccurrenceIndex = pos != null ? pos.ParagraphOccurrenceIndex : -1,
                                ParagraphId = paragraph.Id,
                                ParagraphWordStart = paragraph.WordStart,
                                ParagraphWordEnd = paragraph.WordEnd,
                                ParagraphTextStart = paragraph.Start,
                                WordContentOffset = paragraph.WordContentOffset,
                                IsFirstInSentence = false,
                                IsSoftCapitalized = false,
                                IsWithinQuote = false,
                                WordContext = null,
                                SuggestionsFinal = true
                            });
                        }
                    }
                    else
                    {
                        // In any-language mode, sentences without an AI verdict keep no local
                        // findings; otherwise the local ones are used, and the paragraph is not
                        // cached either way.
                        hybridIncomplete = true;
                        if (!AiSettingsStore.AnyLanguage)
                            result.AddRange(sentenceResult.LocalIssues);
                    }
                }
            }

            // Ignored phrases are neither counted nor reported.
            foreach (PhraseSpan phrase in phraseSpans)
            {
                if (IsWordIgnored(doc, phrase.WrongText)) continue;
                int globalIndex;
                globalOccurrenceByWord.TryGetValue(phrase.WrongText, out globalIndex);
                globalOccurrenceByWord[phrase.WrongText] = globalIndex + 1;
                int paragraphIndex;
                paragraphOccurrenceByWord.TryGetValue(phrase.WrongText, out paragraphIndex);
                paragraphOccurrenceByWord[phrase.WrongText] = paragraphIndex + 1;

                result.Add(new RawIssue
                {
                    WrongWord = phrase.WrongText,
                    Suggestions = new List<string> { phrase.Replacement },
                    Start = phrase.Start,
                    End = phrase.End,
                    GlobalOccurrenceIndex = globalIndex,
                    ParagraphOccurrenceIndex = paragraphIndex,
                    ParagraphId = paragraph.Id,
                    ParagraphWordStart = paragraph.WordStart,
                    ParagraphWordEnd = paragraph.WordEnd,
                    ParagraphTextStart = paragraph.Start,
                    WordContentOffset = paragraph.WordContentOffset,
                    IsFirstInSentence = false,
                    IsSoftCapitalized = false,
                    IsWithinQuote = false,
                    WordContext = null
                });
            }

            return result;
        }

        /// <summary>
        /// Tokenizes one sentence, counting each letter token in both occurrence dictionaries and
        /// recording its position. Issues then come from the per-sentence local cache or from one
        /// spell-service call per token. On a cache miss every flagged token is stored before the
        /// ignore and capital filters, so the cached verdict does not depend on those options.
        /// isWithinQuote is carried in and out by ref.
        /// </summary>
        private SentenceScanResult ScanSentenceLocally(
            string fullText,
            int sentenceStart,
            int sentenceEnd,
            ParagraphContext paragraph,
            Word.Document doc,
            List<TextSpan> ignoredSpans,
            List<TextSpan> phraseSpansAsTextSpans,
            bool ignoreCapitalized,
            bool ignoreSoftCapitalized,
            Dictionary<string, int> globalOccurrenceByWord,
            Dictionary<string, int> paragraphOccurrenceByWord,
            ref bool isWithinQuote,
            CancellationToken token
        )
        {
            SentenceScanResult result = new SentenceScanResult();
            if (sentenceEnd <= sentenceStart) return result;

            string sentenceText = fullText.Substring(sentenceStart, sentenceEnd - sentenceStart);
            if (string.IsNullOrWhiteSpace(sentenceText)) return result;

            // Per-sentence local verdict cache.
            const string localProfile = "local";
            List<SpellChecker.Ai.CachedIssue> cachedFull;
            // Keyed by the sentence text, so an identical sentence anywhere in any document reuses
            // the verdict.
            bool cacheHit = SpellChecker.Ai.SentenceCache.TryGet(
                SpellChecker.Ai.SentenceCache.LocalProfileName(localProfile), sentenceText, out cachedFull);
            // Collects the verdict only on a miss; it is stored after the loop.
            List<SpellChecker.Ai.CachedIssue> newSerialized = cacheHit ? null : new List<SpellChecker.Ai.CachedIssue>();

            int cursor = sentenceStart;
            while (cursor < sentenceEnd)
            {
                token.ThrowIfCancellationRequested();

                char c = fullText[cursor];
                // Quote state is updated before the word check so that a word following an opening
                // quote is already inside it.
                if (c == '"' || c == '\'' || c == '\u201E')
                {
                    // Straight quotes and the low opening quote „ toggle the in-quote state.
                    isWithinQuote = !isWithinQuote;
                }
                // Sentence-ending punctuation or the closing quote “ ends the quote.
                else if (isWithinQuote && (c == '.' || c == '!' || c == '?' || c == '\u201C'))
                {
                    isWithinQuote = false;
                }

                if (!SentenceTokenizer.IsWordChar(c))
                {
                    cursor++;
                    continue;
                }

                int tokenStart = cursor;
                while (cursor < sentenceEnd && SentenceTokenizer.IsTokenChar(fullText, tokenStart, cursor, sentenceEnd))
                    cursor++;
                int tokenEnd = cursor;

                string rawWord = fullText.Substring(tokenStart, tokenEnd - tokenStart);
                if (string.IsNullOrWhiteSpace(rawWord) || !SentenceTokenizer.ContainsLetters(rawWord)) continue;

                int globalIndex;
                globalOccurrenceByWord.TryGetValue(rawWord, out globalIndex);
                globalOccurrenceByWord[rawWord] = globalIndex + 1;

                int paragraphIndex;
                paragraphOccurrenceByWord.TryGetValue(rawWord, out paragraphIndex);
                paragraphOccurrenceByWord[rawWord] = paragraphIndex + 1;

                result.Tokens.Add(new TokenPosition
                {
                    Start = tokenStart, End = tokenEnd,
                    Text = rawWord, GlobalOccurrenceIndex = globalIndex,
                    ParagraphOccurrenceIndex = paragraphIndex
                });

                // Cache hit: only tokens listed in the cached verdict at the same
                // sentence-relative span are considered. The ignored-span, phrase, enumeration and
                // abbreviation checks need not be repeated, because a token was only stored after
                // passing them.
                if (cacheHit)
                {
                    SpellChecker.Ai.CachedIssue hit = cachedFull.FirstOrDefault(x => x.Start == tokenStart - sentenceStart && x.End == tokenEnd - sentenceStart);
                    if (hit == null) continue;

                    bool isFirstInSentence = false, isSoftCapitalized = false;
                    SpellChecker.WordContext wordCtx = null;
                    try
                    {
                        // List items are treated as soft-capitalized and never as first in
                        // sentence, as in the uncached path below.
                        if (paragraph.IsListItem) { // List items: skip capitalization check
                            isSoftCapitalized = true;
                        } else {
                            isFirstInSentence = SentenceTokenizer.IsFirstInSentenceOrLine(fullText, tokenStart);
                            isSoftCapitalized = SentenceTokenizer.IsSoftCapitalized(fullText, tokenStart);
                        }
                        SentenceContextInfo ctx = SentenceTokenizer.ExtractSentenceContext(fullText, tokenStart, tokenEnd);
                        wordCtx = new SpellChecker.WordContext { SentenceText = ctx.SentenceText, TargetTokenIndex = ctx.TargetTokenIndex, Tokens = ctx.Tokens };
                    }
                    catch { wordCtx = null; }
                    // The ignore list and the capital-letter options are applied on every use of
                    // the cached verdict.
                    if (!IsListed(doc, rawWord, ignoreCapitalized, ignoreSoftCapitalized, isFirstInSentence, ref isSoftCapitalized, isWithinQuote, wordCtx)) continue;

                    result.LocalIssues.Add(new RawIssue
                    {
                        WrongWord = rawWord, Suggestions = new List<string>(hit.Suggestions),
                        Start = tokenStart, End = tokenEnd,
                        GlobalOccurrenceIndex = globalIndex, ParagraphOccurrenceIndex = paragraphIndex,
                        ParagraphId = paragraph.Id, ParagraphWordStart = paragraph.WordStart,
                        ParagraphWordEnd = paragraph.WordEnd, ParagraphTextStart = paragraph.Start,
                        WordContentOffset = paragraph.WordContentOffset,
                        IsFirstInSentence = isFirstInSentence, IsSoftCapitalized = isSoftCapitalized,
                        IsWithinQuote = isWithinQuote, WordContext = wordCtx
                    });
                    continue;
                }

                // Cheap in-memory skips before the spell-service call.
                if (IsInsideIgnoredSpan(ignoredSpans, tokenStart, tokenEnd)) continue;
                if (IsInsideIgnoredSpan(phraseSpansAsTextSpans, tokenStart, tokenEnd)) continue;
                if (SentenceTokenizer.IsEnumerationMarker(fullText, tokenStart, tokenEnd, rawWord)) continue;
                if (SentenceTokenizer.IsKnownAbbreviation(fullText, tokenStart, tokenEnd, rawWord)) continue;

                // Without a ready spell checker, tokens are counted but not checked.
                if (!Globals.ThisAddIn.IsSpellCheckerReady) continue;

                bool isFirstInSentenceFlag;
                bool isSoftCapitalizedFlag;
                SpellCheckResponse response;
                try
                {
                    if (paragraph.IsListItem) { // List items: skip capitalization check
                        isFirstInSentenceFlag = false;
                        isSoftCapitalizedFlag = true;
                    } else {
                        isFirstInSentenceFlag = SentenceTokenizer.IsFirstInSentenceOrLine(fullText, tokenStart);
                        isSoftCapitalizedFlag = SentenceTokenizer.IsSoftCapitalized(fullText, tokenStart);
                    }

                    SentenceContextInfo info = SentenceTokenizer.ExtractSentenceContext(fullText, tokenStart, tokenEnd);
                    // The service call runs under the spell lock, with the token's sentence
                    // context.
                    lock (_spellLock)
                    {
                        response = Globals.ThisAddIn.SpellService.CheckWord(
                            rawWord, maxSuggestions: 0,
                            isFirstInSentence: isFirstInSentenceFlag,
                            softCapital: isSoftCapitalizedFlag,
                            isWithinQuote: isWithinQuote,
                            context: new SpellChecker.WordContext
                            {
                                SentenceText = info.SentenceText,
                                TargetTokenIndex = info.TargetTokenIndex,
                                Tokens = info.Tokens
                            });
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                // A null response is not flagged.
                if (response == null) continue;
                // Only SuggestionsFound with a suggestion list makes an issue; every other status
                // is skipped.
                if (response.Status == SpellCheckStatus.ExactLexiconMatch ||
                    response.Status == SpellCheckStatus.MorphologyMatch ||
                    response.Status != SpellCheckStatus.SuggestionsFound ||
                    response.Suggestions == null)
                    continue;

                // Blank suggestions and case-insensitive duplicates are removed, keeping the first
                // spelling.
                List<string> suggestions = response.Suggestions
                    .Select(s => s.Word)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Offsets are stored sentence-relative so the verdict fits the same sentence
                // wherever it appears.
                if (newSerialized != null)
                    newSerialized.Add(new SpellChecker.Ai.CachedIssue {
                        Start = tokenStart - sentenceStart,
                        End = tokenEnd - sentenceStart,
                        Word = rawWord,
                        Suggestions = suggestions
                    });
                // The filters decide only whether this scan lists the word; it was already added
                // to the cached verdict above.
                if (!IsListed(doc, rawWord, ignoreCapitalized, ignoreSoftCapitalized, isFirstInSentenceFlag, ref isSoftCapitalizedFlag, isWithinQuote, response.WordContext)) continue;

                result.LocalIssues.Add(new RawIssue
                {
                    WrongWord = rawWord, Suggestions = suggestions,
                    Start = tokenStart, End = tokenEnd,
                    GlobalOccurrenceIndex = globalIndex,
                    ParagraphOccurrenceIndex = paragraphIndex,
                    ParagraphId = paragraph.Id, ParagraphWordStart = paragraph.WordStart,
                    ParagraphWordEnd = paragraph.WordEnd, ParagraphTextStart = paragraph.Start,
                    WordContentOffset = paragraph.WordContentOffset,
                    IsFirstInSentence = isFirstInSentenceFlag, IsSoftCapitalized = isSoftCapitalizedFlag,
                    IsWithinQuote = isWithinQuote, WordContext = response.WordContext
                });
            }

            // Written even when no token was flagged, so an empty verdict is cached too.
            if (!cacheHit)
                SpellChecker.Ai.SentenceCache.Store(
                    SpellChecker.Ai.SentenceCache.LocalProfileName(localProfile), sentenceText, newSerialized);

            return result;
        }

        /// <summary>
        /// Applies the ignore list and the pane's capital-letter options to a word of a sentence's
        /// verdict, which holds every word the checker flags whatever they were. Under "Ign. Soft
        /// Caps" a word is listed only if the checker still flags it with a soft capital.
        /// </summary>
        private bool IsListed(Word.Document doc, string word, bool ignoreCapitalized, bool ignoreSoftCapitalized,
            bool isFirstInSentence, ref bool isSoftCapitalized, bool isWithinQuote, SpellChecker.WordContext context)
        {
            // An ignored word, or any word whose first letter is uppercase when that option is on,
            // is never listed.
            if (IsWordIgnored(doc, word) || (ignoreCapitalized && StartsWithUppercaseLetter(word))) return false;
            // With the soft-caps option off, or when the word already counts as soft-capitalized,
            // the flagged word is listed as is.
            if (!ignoreSoftCapitalized || isSoftCapitalized) return true;
            // Otherwise the word is checked again as soft-capitalized, the caller's flag is set to
            // true, and the word is listed only if it is still flagged.
            isSoftCapitalized = true;
            // If the spell checker is not ready, the word stays listed.
            if (!Globals.ThisAddIn.IsSpellCheckerReady) return true;
            lock (_spellLock)
                return Globals.ThisAddIn.SpellService.CheckWord(word, 0, isFirstInSentence, true, isWithinQuote, context).Status
                    == SpellCheckStatus.SuggestionsFound;
        }

        /// <summary>
        /// Looks only at the first letter: '(Abc' gives true, '1abc' gives false, and a text
        /// without letters gives false.
        /// </summary>
        private static bool StartsWithUppercaseLetter(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsLetter(ch)) return char.IsUpper(ch);
            }
            return false;
        }

        /// <summary>
        /// Shifts cached issues by how far their paragraph moved in the snapshot and takes its
        /// current live bounds. Example: cached with ParagraphTextStart 50 and Start 57, paragraph
        /// now at 80, gives Start 87. The global index becomes occurrences before this paragraph
        /// plus the in-paragraph index; issues with -1 indices keep them.
        /// </summary>
        private static void RefreshCachedIssuePositions(List<RawIssue> issues, ParagraphContext paragraph, Dictionary<string, int> globalOccurrenceByWord)
        {
            if (issues == null || paragraph == null) return;
            foreach (var issue in issues)
            {
                int offset = paragraph.Start - issue.ParagraphTextStart;
                issue.Start += offset;
                issue.End += offset;
                issue.ParagraphId = paragraph.Id;
                issue.ParagraphWordStart = paragraph.WordStart;
                issue.ParagraphWordEnd = paragraph.WordEnd;
                issue.ParagraphTextStart = paragraph.Start;
                issue.WordContentOffset = paragraph.WordContentOffset;

                if (issue.GlobalOccurrenceIndex >= 0 && issue.ParagraphOccurrenceIndex >= 0 && !string.IsNullOrEmpty(issue.WrongWord))
                {
                    int runningTotal;
                    globalOccurrenceByWord.TryGetValue(issue.WrongWord, out runningTotal);
                    issue.GlobalOccurrenceIndex = runningTotal + issue.ParagraphOccurrenceIndex;
                }
            }
        }

        /// <summary>
        /// Suggestion lists are copied so changes to a clone do not reach the cache; WordContext is
        /// shared by reference.
        /// </summary>
        private static List<RawIssue> CloneRawIssues(List<RawIssue> source)
        {
            var result = new List<RawIssue>();
            if (source == null || source.Count == 0) return result;
            foreach (var r in source)
            {
                if (r == null) continue;
                result.Add(new RawIssue
                {
                    WrongWord = r.WrongWord,
                    Suggestions = r.Suggestions != null ? new List<string>(r.Suggestions) : new List<string>(),
                    Start = r.Start,
                    End = r.End,
                    GlobalOccurrenceIndex = r.GlobalOccurrenceIndex,
                    ParagraphOccurrenceIndex = r.ParagraphOccurrenceIndex,
                    IsFirstInSentence = r.IsFirstInSentence,
                    IsSoftCapitalized = r.IsSoftCapitalized,
                    ParagraphId = r.ParagraphId,
                    ParagraphWordStart = r.ParagraphWordStart,
                    ParagraphWordEnd = r.ParagraphWordEnd,
                    ParagraphTextStart = r.ParagraphTextStart,
                    WordContentOffset = r.WordContentOffset,
                    IsWithinQuote = r.IsWithinQuote,
                    WordContext = r.WordContext,
                    SuggestionsFinal = r.SuggestionsFinal
                });
            }
            return result;
        }

        /// <summary>
        /// Scan-time issue in snapshot coordinates: Start and End are offsets in the masked
        /// snapshot, ParagraphTextStart is the paragraph's snapshot start, and ParagraphWordStart,
        /// ParagraphWordEnd and WordContentOffset place the paragraph in Word as it was at scan
        /// time. Occurrence indices are 0-based, case-insensitive counts of the same word earlier
        /// in the document and in the paragraph; -1 means not counted.
        /// </summary>
        private class RawIssue
        {
            public string WrongWord { get; set; }
            public List<string> Suggestions { get; set; } = new List<string>();
            public bool IsFirstInSentence;
            public bool IsSoftCapitalized;
            public int Start { get; set; }
            public int End { get; set; }
            public int GlobalOccurrenceIndex { get; set; }
            public int ParagraphOccurrenceIndex { get; set; }
            public bool IsWithinQuote;
            public SpellChecker.WordContext WordContext;
            public int ParagraphId { get; set; }
            public int ParagraphWordStart { get; set; }
            public int ParagraphWordEnd { get; set; }
            public int ParagraphTextStart { get; set; }
            public int WordContentOffset { get; set; }
            /// <summary>
            /// True for AI findings; local findings get further suggestions loaded later.
            /// </summary>
            public bool SuggestionsFinal { get; set; }
            public bool Dropped { get; set; }
        }

        /// <summary>
        /// Live start and word of the selected issue, taken before a rescan to find the same issue
        /// among the new results.
        /// </summary>
        private class SelectedIssueAnchor
        {
            public int Start { get; set; }
            public string WrongWord { get; set; }
        }

        /// <summary>
        /// Names captured before a scan, used to check after it that the active document is the
        /// same one.
        /// </summary>
        private class DocumentIdentity
        {
            public string FullName { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Id is the 1-based Word paragraph index; Start and End are the snapshot bounds, End after
        /// the '\r'; WordStart and WordEnd are the live bounds at capture; WordContentOffset is
        /// where the snapshot text begins inside the live paragraph text.
        /// </summary>
        private class ParagraphContext
        {
            public int Id { get; set; }
            public int Start { get; set; }
            public int End { get; set; }
            public int WordStart { get; set; }
            public int WordEnd { get; set; }
            public int WordContentOffset { get; set; }
            public bool IsListItem { get; set; }
            public bool IsBulletList { get; set; }
            public bool IsNumberedList { get; set; }
        }

        /// <summary>
        /// A word's trimmed text paired with a range narrowed to its word characters.
        /// </summary>
        private class WordTokenRange
        {
            public string NormalizedText { get; set; }
            public Word.Range Range { get; set; }
        }

        /// <summary>
        /// Tokens lists every counted letter token of the sentence, flagged or not, so hybrid mode
        /// can borrow occurrence indices for AI issues.
        /// </summary>
        private class SentenceScanResult
        {
            public List<RawIssue> LocalIssues { get; set; } = new List<RawIssue>();
            public List<TokenPosition> Tokens { get; set; } = new List<TokenPosition>();
        }

        private class TokenPosition
        {
            public int Start { get; set; }
            public int End { get; set; }
            public string Text { get; set; }
            public int GlobalOccurrenceIndex { get; set; }
            public int ParagraphOccurrenceIndex { get; set; }
        }

        // Small size-capped diagnostics log in the user's application data folder.
        private static class AiLog
        {
            /// <summary>
            /// Past 256 KiB the log is deleted on the next write and starts over.
            /// </summary>
            private const long MaxBytes = 262144L;
            private static readonly object Gate = new object();

            public static void Write(string line)
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LT-Spelling-1");
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, "ai.log");
                    // Serializes writes from several threads so lines do not interleave or race
                    // with the size check.
                    lock (Gate)
                    {
                        var info = new FileInfo(path);
                        if (info.Exists && info.Length > MaxBytes)
                            File.Delete(path);
                        // Each line gets a local timestamp and is appended in UTF-8.
                        File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the source word's casing onto the suggestion: an all-uppercase source,
        /// non-letters ignored, uppercases the whole suggestion in lt-LT; a leading capital
        /// uppercases the first character; otherwise the suggestion is unchanged. Example: 'ABC'
        /// with 'abd' gives 'ABD', 'Abc' with 'abd' gives 'Abd'. A source without letters counts as
        /// all-uppercase.
        /// </summary>
        private static string ApplyOriginalCasing(string original, string suggestion) {
            if (string.IsNullOrWhiteSpace(suggestion)) return suggestion;
            if (string.IsNullOrWhiteSpace(original)) return suggestion;

            CultureInfo culture = new CultureInfo("lt-LT");
            bool originalIsAllUpper =
                original.All(c => !char.IsLetter(c) || char.IsUpper(c));

            bool originalStartsWithUpper =
                char.IsLetter(original[0]) && char.IsUpper(original[0]);

            if (originalIsAllUpper) return suggestion.ToUpper(culture);

            if (originalStartsWithUpper) {
                if (suggestion.Length == 1) return suggestion.ToUpper(culture);
                return char.ToUpper(suggestion[0], culture) + suggestion.Substring(1);
            }
            return suggestion;
        }

        /// <summary>
        /// Walks Word's Words collection over the stored live paragraph bounds and keeps tokens
        /// that contain letters, each as trimmed text with a range narrowed to its word characters;
        /// items that throw are skipped.
        /// </summary>
        private List<WordTokenRange> ExtractWordTokenRangesFromParagraph(Word.Document doc, ParagraphContext paragraph) {
            List<WordTokenRange> result = new List<WordTokenRange>();
            if (doc == null || paragraph == null) return result;

            Word.Range paragraphRange;
            try
            {
                paragraphRange = doc.Range(paragraph.WordStart, paragraph.WordEnd);
            }
            catch
            {
                return result;
            }

            Word.Words words;
            try
            {
                words = paragraphRange.Words;
                if (words == null) return result;
            }
            catch
            {
                return result;
            }

            try
            {
                for (int i = 1; i <= words.Count; i++)
                {
                    Word.Range wordRange = null;
                    try
                    {
                        wordRange = words[i];
                        if (wordRange == null) continue;

                        string rawText = wordRange.Text ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(rawText)) continue;

                        string normalized = NormalizeWordToken(rawText);
                        if (string.IsNullOrWhiteSpace(normalized)) continue;
                        if (!SentenceTokenizer.ContainsLetters(normalized)) continue;

                        Word.Range tokenRange = CreateExactWordSubRange(wordRange);
                        if (tokenRange == null) continue;

                        result.Add(new WordTokenRange
                        {
                            NormalizedText = normalized,
                            Range = tokenRange.Duplicate
                        });
                    }
                    catch { }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Trims whitespace, then non-word characters at both ends: ' (abc), ' becomes 'abc';
        /// nothing left gives an empty string.
        /// </summary>
        private static string NormalizeWordToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            string text = value.Trim();
            if (text.Length == 0) return string.Empty;

            int start = 0;
            int end = text.Length - 1;

            while (start <= end && !SentenceTokenizer.IsWordChar(text[start])) start++;
            while (end >= start && !SentenceTokenizer.IsWordChar(text[end])) end--;

            if (start > end) return string.Empty;
            return text.Substring(start, end - start + 1);
        }
        /// <summary>
        /// Passive mode: scrolls the pane list to the first issue at or after the cursor, that is
        /// the smallest approximate start not below it, or else to the issue with the largest
        /// start. Example: issues at 10, 50 and 90 with the cursor at 60 pick 90; with the cursor
        /// at 95 they also pick 90.
        /// </summary>
        public void SyncIssueListScrollToCurrentSelection()
        {
            if (_issues == null || _issues.Count == 0) return;
            if (_issueExplicitlySelected) return; // an explicitly selected issue keeps the list position
            Word.Selection selection = null;
            try { selection = Globals.ThisAddIn.Application.Selection; } catch { return; }
            if (selection == null) return;
            int cursorStart;
            try { cursorStart = selection.Start; } catch { return; }

            // Pick the SMALLEST start that is >= cursorStart (next issue at or after the cursor).
            // If no issue is at or after the cursor, fall back to the LAST issue.
            int targetIdx = -1;
            int bestStart = int.MaxValue;
            for (int i = 0; i < _issues.Count; i++)
            {
                SpellingIssue it = _issues[i];
                if (it == null) continue;
                // Approximate starts are enough here, since they only choose a list position and
                // select nothing in the document.
                int ws = GetIssueApproximateWordStart(it);
                if (ws < 0) continue;
                if (ws >= cursorStart && ws < bestStart)
                {
                    bestStart = ws;
                    targetIdx = i;
                }
            }
            if (targetIdx < 0)
            {
                // Cursor is past every issue — pick the one with the largest start.
                int largestStart = -1;
                for (int i = 0; i < _issues.Count; i++)
                {
                    SpellingIssue it = _issues[i];
                    if (it == null) continue;
                    int ws = GetIssueApproximateWordStart(it);
                    if (ws > largestStart)
                    {
                        largestStart = ws;
                        targetIdx = i;
                    }
                }
            }

            // Only reached with no target when no issue has a known start.
            if (targetIdx < 0) return;
            CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
            if (ui != null) ui.ScrollIssueIntoView(targetIdx);
        }

        /// <summary>
        /// Cached range start when one exists, otherwise the scan-time offset formula; after edits
        /// it may point a little off, and -1 means unknown.
        /// </summary>
        private static int GetIssueApproximateWordStart(SpellingIssue issue)
        {
            if (issue == null) return -1;
            if (issue.IssueRange != null)
            {
                try { return issue.IssueRange.Start; }
                catch { }
            }
            try
            {
                int localOffset = issue.Start - issue.ParagraphTextStart;
                if (localOffset < 0) return -1;
                return issue.ParagraphWordStart + issue.WordContentOffset + localOffset;
            }
            catch { return -1; }
        }
        /// <summary>
        /// Passive mode: clears the current issue selection so that the issue list only follows
        /// the document selection instead of holding a selected issue.
        /// </summary>
        public void EnablePassiveSelectionScrollMode()
        {
            // Clearing the explicit flag lets SyncIssueListScrollToCurrentSelection follow the
            // cursor again.
            _issueExplicitlySelected = false;
            _currentIssueIndex = -1;
            CheckerPane ui = Globals.ThisAddIn.GetActiveCheckerControl();
            if (ui != null) ui.ClearSelectedIssue();
        }
    }
}
