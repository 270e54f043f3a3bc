/*
 * A Windows Forms pane that lists spelling issues, shows the selected issue's suggestions, and
 * turns button clicks into events. The host supplies the data and acts on the events. The host
 * pushes state through ShowIssues, SetScanningState, SetScanProgress and
 * SetDictionaryLoadingState. These share the _issues list and the scanning and loading flags that
 * decide the status label's text. Selecting an issue runs UpdateSelectionUi, which fetches that
 * issue's suggestions from the spell service the first time and fills the suggestion box. Every
 * button event carries an index into the list from the last ShowIssues call. The layout shrinks
 * the issue list when the pane is shorter than its designed height, and all captions follow UiText
 * language changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SpellChecker.Ai;

namespace LT_Spelling_1
{
    /// <summary>
    /// Holds no correction logic of its own: Apply, Ignore, Ignore all, Next and Fix all are only
    /// raised as events, and the host is expected to call ShowIssues again with the updated list.
    /// </summary>
    public class CheckerPane : UserControl
    {
        /// <summary>
        /// Set while the pane changes the list box selection itself, so
        /// lstIssues_SelectedIndexChanged does not raise IssueSelected back to the host for a
        /// change the host caused.
        /// </summary>
        private bool _updatingList = false;
        /// <summary>
        /// Both flags are read by every status-label update; loading takes priority over scanning,
        /// and scanning takes priority over the error count.
        /// </summary>
        private bool _isScanning = false;
        private bool _isLoadingDictionary = false;

        /// <summary>
        /// These designed positions must match the ones used in InitializeComponent, because
        /// CheckerPane_Resize rebuilds each Top from them rather than from the current position.
        /// </summary>
        private const int DesignedLstIssuesHeight = 436;
        private const int DesignedCmbSuggestionsTop = 519;
        private const int DesignedCheckBoxTop = 678;
        private const int DesignedButtonRow1Top = 710;
        private const int DesignedButtonRow2Top = 744;
        private const int DesignedApplyAllTop = 780;
        private const int DesignedTotalHeight = 820;
        /// <summary>
        /// Caps how far the list can shrink: at most 436 - 80 = 356 pixels are taken from it, and
        /// every control below it moves up by the same amount.
        /// </summary>
        private const int MinLstIssuesHeight = 80;
        /// <summary>
        /// Used for both measuring and drawing suggestions, so the measured heights match the
        /// wrapped text that is actually painted.
        /// </summary>
        private const TextFormatFlags WrapFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        private System.ComponentModel.IContainer components;
        private Button btnApply;
        private Label lblWrong;
        private Label lblSuggestion;
        private Button btnIgnore;
        private Button btnNext;
        private Label lblCount;
        private ListBox lstIssues;
        private ComboBox cmbSuggestions;
        private CheckBox checkBoxIgnoreCapitalized;
        private CheckBox checkBoxIgnoreSoftCapitalized;
        private Button btnIgnoreAll;
        private Button btnApplyAll;

        /// <summary>
        /// Holds the caller's list itself, and UpdateSelectionUi adds suggestions to its items, so
        /// the host sees those loaded suggestions too.
        /// </summary>
        private List<SpellingIssue> _issues = new List<SpellingIssue>();

        /// <summary>
        /// The string is the chosen suggestion, or an empty string when the suggestion box has no
        /// selection.
        /// </summary>
        public event Action<int, string> ApplyClicked;
        public event Action<int> IgnoreClicked;
        public event Action<int> IgnoreAllClicked;
        public event Action NextClicked;
        public event Action ApplyAllClicked;
        public event Action<int> IssueSelected;
        public event Action SettingsChanged;

        public CheckerPane()
        {
            InitializeComponent();
            // Owner-drawn items with variable height let long suggestions, such as sentence
            // rewrites, wrap over several lines instead of being cut off.
            cmbSuggestions.DrawMode = DrawMode.OwnerDrawVariable;
            cmbSuggestions.IntegralHeight = false;
            cmbSuggestions.Height = 150;
            cmbSuggestions.MeasureItem += CmbSuggestions_MeasureItem;
            cmbSuggestions.DrawItem += CmbSuggestions_DrawItem;

            lstIssues.MouseMove += LstIssues_MouseMove;
            // Resetting _toolTipIndex makes the next MouseMove over the same item show the tooltip
            // again.
            lstIssues.MouseLeave += (s, e) => { _issueToolTip.Hide(lstIssues); _toolTipIndex = -1; };

            this.Resize += CheckerPane_Resize;
            // Runs the layout once so a pane created smaller than 820 pixels starts with the
            // shrunken layout.
            CheckerPane_Resize(this, EventArgs.Empty);
            ApplyLanguage();
            SpellChecker.UiText.Changed += OnUiLanguageChanged;
            // Unsubscribes on dispose so later language changes do not call into this disposed
            // pane.
            this.Disposed += (s, e) => SpellChecker.UiText.Changed -= OnUiLanguageChanged;
        }

        private readonly ToolTip _issueToolTip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 300, ReshowDelay = 100 };
        private int _toolTipIndex = -1;

        private void CheckerPane_Resize(object sender, EventArgs e)
        {
            // Example: a client height of 700 frees 120 pixels, so the list becomes 316 high and
            // the suggestion box top moves to 399. A height of 300 would free 520, but the shift
            // is capped at 356, leaving an 80-pixel list. Heights of 820 or more give a shift of
            // 0.
            int freedPixels = DesignedTotalHeight - this.ClientSize.Height;
            if (freedPixels < 0) freedPixels = 0;
            int shift = Math.Min(freedPixels, DesignedLstIssuesHeight - MinLstIssuesHeight);

            lstIssues.Height = DesignedLstIssuesHeight - shift;
            cmbSuggestions.Top = DesignedCmbSuggestionsTop - shift;
            checkBoxIgnoreCapitalized.Top = DesignedCheckBoxTop - shift;
            checkBoxIgnoreSoftCapitalized.Top = DesignedCheckBoxTop - shift;
            btnApply.Top = DesignedButtonRow1Top - shift;
            btnIgnore.Top = DesignedButtonRow1Top - shift;
            btnIgnoreAll.Top = DesignedButtonRow2Top - shift;
            btnNext.Top = DesignedButtonRow2Top - shift;
            btnApplyAll.Top = DesignedApplyAllTop - shift;
        }

        private void CmbSuggestions_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= cmbSuggestions.Items.Count) return;
            string txt = Convert.ToString(cmbSuggestions.Items[e.Index]);
            // The wrap width is the box width minus the scroll bar width and an 8-pixel margin,
            // and never less than 40.
            int width = Math.Max(40, cmbSuggestions.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8);
            var size = TextRenderer.MeasureText(e.Graphics, txt, cmbSuggestions.Font, new Size(width, 0), WrapFlags);
            // Adds 4 pixels of padding to match the 2-pixel inset used in CmbSuggestions_DrawItem,
            // and never goes below the standard item height.
            e.ItemHeight = Math.Max(cmbSuggestions.ItemHeight, size.Height + 4);
            e.ItemWidth = width;
        }

        private void CmbSuggestions_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= cmbSuggestions.Items.Count) return;
            e.DrawBackground();
            // Selected items use the highlight text color so they stay readable on the highlight
            // background that DrawBackground paints.
            Color fg = (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : cmbSuggestions.ForeColor;
            var rect = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 2, e.Bounds.Width - 6, e.Bounds.Height - 2);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(cmbSuggestions.Items[e.Index]),
                cmbSuggestions.Font, rect, fg, WrapFlags);
            e.DrawFocusRectangle();
        }

        private void LstIssues_MouseMove(object sender, MouseEventArgs e)
        {
            // IndexFromPoint gives -1 when the pointer is not over an item; returning early when
            // the index is unchanged keeps the tooltip from being re-shown on every pixel of
            // movement.
            int idx = lstIssues.IndexFromPoint(e.Location);
            if (idx == _toolTipIndex) return;
            _toolTipIndex = idx;
            if (idx < 0 || idx >= _issues.Count) { _issueToolTip.Hide(lstIssues); return; }
            var iss = _issues[idx];
            string tip = iss.WrongWord;
            // For a sentence issue, the tooltip adds the first suggested rewrite on a second line
            // after an arrow.
            if (iss.Suggestions != null && iss.Suggestions.Count > 0 && SpellChecker.Ai.AiSuggestionRules.IsSentenceIssue(iss.WrongWord))
                tip += "\n→ " + iss.Suggestions[0];
            _issueToolTip.Show(tip, lstIssues, e.X + 12, e.Y + 18, 20000);
        }

        private void OnUiLanguageChanged()
        {
            if (this.IsDisposed) return;
            // Captions may only be changed on the control's UI thread, so a change raised on
            // another thread is marshalled over with BeginInvoke.
            if (this.InvokeRequired) this.BeginInvoke(new Action(ApplyLanguage));
            else ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            btnApply.Text = SpellChecker.UiText.T("Pakeisti", "Replace");
            btnIgnore.Text = SpellChecker.UiText.T("Ignor.", "Ignore");
            btnIgnoreAll.Text = SpellChecker.UiText.T("Ig.All", "Ign. all");
            btnNext.Text = SpellChecker.UiText.T("Kitas", "Next");
            btnApplyAll.Text = SpellChecker.UiText.T("Pataisyti viską", "Fix all");
            checkBoxIgnoreCapitalized.Text = SpellChecker.UiText.T("Ign. did.r.", "Ign. Caps");
            checkBoxIgnoreSoftCapitalized.Text = SpellChecker.UiText.T("Ign. did.r. soft", "Ign. Soft Caps");
            // Rebuilding the list through ShowIssues re-localizes the "Sentence:" prefixes and the
            // status label while keeping the current selection.
            int selected = lstIssues.SelectedIndex;
            ShowIssues(_issues, selected);
        }

        /// <summary>
        /// Returns false if the checkbox does not exist yet.
        /// </summary>
        public bool IgnoreCapitalizedEnabled => checkBoxIgnoreCapitalized != null && checkBoxIgnoreCapitalized.Checked;
        public bool IgnoreSoftCapitalizedEnabled => checkBoxIgnoreSoftCapitalized != null && checkBoxIgnoreSoftCapitalized.Checked;

        public void SetLocalOptionsAvailable(bool available)
        {
            checkBoxIgnoreCapitalized.Enabled = available;
            checkBoxIgnoreSoftCapitalized.Enabled = available;
        }

        /// <summary>
        /// currentIndex selects that issue and loads its suggestions; any value outside the list,
        /// such as -1, leaves nothing selected. A null list is treated as empty.
        /// </summary>
        public void ShowIssues(List<SpellingIssue> issues, int currentIndex)
        {
            _issues = issues ?? new List<SpellingIssue>();
            // Clearing the items and setting SelectedIndex both raise SelectedIndexChanged; the
            // flag keeps those programmatic changes from reaching the host.
            _updatingList = true;
            lstIssues.Items.Clear();
            if (_issues.Count == 0)
            {
                if (_isLoadingDictionary)
                    lblCount.Text = SpellChecker.UiText.T("Kraunasi...", "Loading...");
                else
                    lblCount.Text = _isScanning ? SpellChecker.UiText.T("Tikrinama...", "Checking...") : SpellChecker.UiText.T("Klaidų nėra", "No errors");
                lstIssues.ClearSelected();
                UpdateSelectionUi(-1);
                _updatingList = false;
                return;
            }
            if (_isLoadingDictionary)
                lblCount.Text = SpellChecker.UiText.T("Kraunasi...", "Loading...");
            else
                lblCount.Text = _isScanning
                    ? SpellChecker.UiText.T("Tikrinama...", "Checking...")
                    : SpellChecker.UiText.T("Klaidų rasta: ", "Errors found: ") + _issues.Count.ToString();

            for (int i = 0; i < _issues.Count; i++)
            {
                var issue = _issues[i];
                lstIssues.Items.Add(DisplayName(issue));
            }

            // UpdateSelectionUi is called explicitly because the event handler is suppressed while
            // _updatingList is set.
            if (currentIndex >= 0 && currentIndex < _issues.Count)
            {
                lstIssues.SelectedIndex = currentIndex;
                UpdateSelectionUi(currentIndex);
            }
            else
            {
                lstIssues.ClearSelected();
                UpdateSelectionUi(-1);
            }
            _updatingList = false;
        }

        /// <summary>
        /// Plain word issues show the word itself. A sentence issue shows a localized prefix plus
        /// at most its first 28 characters: a 40-character sentence becomes the prefix, the first
        /// 28 characters with trailing spaces trimmed, and "…".
        /// </summary>
        private static string DisplayName(SpellingIssue issue)
        {
            if (!AiSuggestionRules.IsSentenceIssue(issue.WrongWord)) return issue.WrongWord;
            string prefix = SpellChecker.UiText.T("Sakinys: ", "Sentence: ");
            string body = issue.WrongWord.Trim();
            if (body.Length > 28) body = body.Substring(0, 28).TrimEnd() + "…";
            return prefix + body;
        }

        /// <summary>
        /// Clears the selection without raising IssueSelected, and disables the buttons that act on
        /// a single issue.
        /// </summary>
        public void ClearSelectedIssue()
        {
            _updatingList = true;
            lstIssues.ClearSelected();
            UpdateSelectionUi(-1);
            _updatingList = false;
        }

        /// <summary>
        /// Ignored unless a scan is running and no dictionary is loading. A total of zero or less
        /// shows just the phase name.
        /// </summary>
        public void SetScanProgress(string phase, int current, int total)
        {
            if (!_isScanning || _isLoadingDictionary) return;
            if (total <= 0)
            {
                lblCount.Text = phase + "...";
                return;
            }
            // Example: current 3 of total 8 gives 300 / 8 = 37.5, truncated to 37, so the label
            // reads "<phase>... 37% (3/8)". A current value past the total is capped at 100%.
            int pct = (int)(100.0 * current / total);
            if (pct > 100) pct = 100;
            lblCount.Text = phase + "... " + pct.ToString() + "% (" + current.ToString() + "/" + total.ToString() + ")";
        }

        /// <summary>
        /// The per-issue buttons are disabled only when nothing is selected; Next stays enabled
        /// whenever there are issues to step to.
        /// </summary>
        public void SetScanningState(bool isScanning)
        {
            _isScanning = isScanning;
            if (_isLoadingDictionary)
            {
                lblCount.Text = SpellChecker.UiText.T("Kraunasi...", "Loading...");
                return;
            }
            if (_issues == null || _issues.Count == 0)
                lblCount.Text = isScanning ? SpellChecker.UiText.T("Tikrinama...", "Checking...") : SpellChecker.UiText.T("Klaidų nėra", "No errors");
            else
                lblCount.Text = isScanning
                    ? SpellChecker.UiText.T("Tikrinama...", "Checking...")
                    : SpellChecker.UiText.T("Klaidų rasta: ", "Errors found: ") + _issues.Count.ToString();

            if (lstIssues.SelectedIndex < 0)
            {
                btnApply.Enabled = false;
                btnIgnore.Enabled = false;
                btnIgnoreAll.Enabled = false;
                btnNext.Enabled = _issues.Count > 0;
            }

            btnApplyAll.Enabled = _issues.Count > 0 && !_isLoadingDictionary;
        }

        /// <summary>
        /// Loading empties the list box and the suggestion box but keeps _issues, so the list box
        /// stays empty until the next ShowIssues call.
        /// </summary>
        public void SetDictionaryLoadingState(bool isLoading)
        {
            _isLoadingDictionary = isLoading;
            if (isLoading)
            {
                lblCount.Text = SpellChecker.UiText.T("Kraunasi...", "Loading...");
                lstIssues.Items.Clear();
                lstIssues.ClearSelected();
                lblWrong.Text = SpellChecker.UiText.T("Klaida: -", "Error: -");
                lblSuggestion.Text = SpellChecker.UiText.T("Siūlymai: -", "Suggestions: -");
                cmbSuggestions.Items.Clear();
                cmbSuggestions.Enabled = false;
                btnApply.Enabled = false;
                btnIgnore.Enabled = false;
                btnIgnoreAll.Enabled = false;
                btnNext.Enabled = false;
                btnApplyAll.Enabled = false;
                return;
            }
            if (_issues == null || _issues.Count == 0)
            {
                lblCount.Text = _isScanning ? SpellChecker.UiText.T("Tikrinama...", "Checking...") : SpellChecker.UiText.T("Klaidų nėra", "No errors");
            }
            else
            {
                // Unlike ShowIssues, this path shows the running issue count alongside the
                // "checking" text.
                lblCount.Text = _isScanning
                    ? SpellChecker.UiText.T("Tikrinama... Rasta: ", "Checking... Found: ") + _issues.Count.ToString()
                    : SpellChecker.UiText.T("Klaidų rasta: ", "Errors found: ") + _issues.Count.ToString();
            }
        }

        /// <summary>
        /// An index of -1 or any other out-of-range value resets the labels and disables the
        /// per-issue buttons; a valid index fills the labels and the suggestion box from that
        /// issue.
        /// </summary>
        private void UpdateSelectionUi(int index)
        {
            btnApplyAll.Enabled = _issues.Count > 0 && !_isLoadingDictionary;

            if (index < 0 || index >= _issues.Count)
            {
                lblWrong.Text = SpellChecker.UiText.T("Klaida: -", "Error: -");
                lblSuggestion.Text = SpellChecker.UiText.T("Siūlymai: -", "Suggestions: -");
                cmbSuggestions.Items.Clear();
                cmbSuggestions.Enabled = false;
                btnApply.Enabled = false;
                btnIgnore.Enabled = false;
                btnIgnoreAll.Enabled = false;
                btnNext.Enabled = _issues.Count > 0 && !_isLoadingDictionary;
            }
            else
            {
                var issue = _issues[index];
                // Suggestions are fetched once per issue, on its first selection. They are added
                // after any suggestions already in the list, and SuggestionsLoaded makes later
                // selections reuse them.
                if (!issue.SuggestionsLoaded)
                {
                    var result = Globals.ThisAddIn.SpellService.CheckWord(
                        issue.WrongWord,
                        8,
                        issue.IsFirstInSentence,
                        issue.IsSoftCapitalized,
                        issue.IsWithinQuote,
                        issue.WordContext);
                    foreach (var s in result.Suggestions)
                        issue.Suggestions.Add(s.Word);
                    issue.SuggestionsLoaded = true;
                }
                lblWrong.Text = SpellChecker.Ai.AiSuggestionRules.IsSentenceIssue(issue.WrongWord)
                    ? SpellChecker.UiText.T("Siūloma sakinio struktūra", "Suggested sentence rewrite")
                    : SpellChecker.UiText.T("Klaida: ", "Error: ") + issue.WrongWord;
                // Sentence issues get a fixed "rewrite" caption; a word issue shows either a "no
                // suggestions" notice or all of its suggestions joined with commas.
                lblSuggestion.Text = SpellChecker.Ai.AiSuggestionRules.IsSentenceIssue(issue.WrongWord)
                    ? SpellChecker.UiText.T("Siūlymas: perrašyti sakinį", "Suggestion: rewrite the sentence")
                    : issue.Suggestions.Count == 0
                    ? SpellChecker.UiText.T("Siūlymų nėra (neegzistuojantis žodis)", "No suggestions (not a word)")
                    : SpellChecker.UiText.T("Siūlymai: ", "Suggestions: ") + string.Join(", ", issue.Suggestions);
                LoadSuggestions(issue);
                btnApply.Enabled    = true;
                btnIgnore.Enabled   = true;
                btnIgnoreAll.Enabled = true;
                btnNext.Enabled     = true;
            }
        }

        /// <summary>
        /// Only user-driven selection changes get past _updatingList; the host hears about them
        /// through IssueSelected.
        /// </summary>
        private void lstIssues_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingList)
                return;

            int index = lstIssues.SelectedIndex;
            UpdateSelectionUi(index);

            if (index >= 0 && index < _issues.Count)
                IssueSelected?.Invoke(index);
        }

        /// <summary>
        /// Raises ApplyClicked only for a valid selected issue. The Enter key in the suggestion box
        /// also comes through here.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            int index = lstIssues.SelectedIndex;
            if (index >= 0 && index < _issues.Count)
            {
                string selected = "";
                if (cmbSuggestions.SelectedItem != null)
                    selected = cmbSuggestions.SelectedItem.ToString();

                ApplyClicked?.Invoke(index, selected);
            }
        }

        private void btnIgnore_Click(object sender, EventArgs e)
        {
            int index = lstIssues.SelectedIndex;
            if (index >= 0 && index < _issues.Count)
                IgnoreClicked?.Invoke(index);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            NextClicked?.Invoke();
        }

        private void btnApplyAll_Click(object sender, EventArgs e)
        {
            ApplyAllClicked?.Invoke();
        }

        private void lblWrong_Click(object sender, EventArgs e) { }

        /// <summary>
        /// Preselects the first suggestion so Replace and Enter work without another click. An
        /// issue with no suggestions leaves the box empty and disabled.
        /// </summary>
        private void LoadSuggestions(SpellingIssue issue)
        {
            cmbSuggestions.Items.Clear();

            if (issue == null || issue.Suggestions == null || issue.Suggestions.Count == 0)
            {
                cmbSuggestions.Enabled = false;
                return;
            }

            foreach (string s in issue.Suggestions)
                cmbSuggestions.Items.Add(s);

            cmbSuggestions.SelectedIndex = 0;
            cmbSuggestions.Enabled = true;
        }

        private void cmbSuggestions_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Raised only for choices the user makes, not for the SelectedIndex set in
        /// LoadSuggestions, so picking a suggestion applies it at once.
        /// </summary>
        private void cmbSuggestions_SelectionChangeCommitted(object sender, EventArgs e)
        {
            int index = lstIssues.SelectedIndex;
            if (index < 0 || index >= _issues.Count)
                return;
            if (cmbSuggestions.SelectedItem == null)
                return;
            string selected = cmbSuggestions.SelectedItem.ToString();
            ApplyClicked?.Invoke(index, selected);
        }

        /// <summary>
        /// Treats Enter as pressing Replace; Handled stops the key from being processed further.
        /// </summary>
        private void cmbSuggestions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                btnApply_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The host reads IgnoreCapitalizedEnabled and IgnoreSoftCapitalizedEnabled when it gets
        /// SettingsChanged.
        /// </summary>
        private void checkBoxIgnoreCapitalized_CheckedChanged(object sender, EventArgs e)
        {
            SettingsChanged?.Invoke();
        }

        private void checkBoxIgnoreSoftCapitalized_CheckedChanged(object sender, EventArgs e)
        {
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Passes the selected issue's index; the host decides what "all" covers.
        /// </summary>
        private void btnIgnoreAll_Click(object sender, EventArgs e)
        {
            int index = lstIssues.SelectedIndex;
            if (index >= 0 && index < _issues.Count)
            {
                IgnoreAllClicked?.Invoke(index);
            }

        }

        // Make sure the issue at the given index is visible inside the visible
        // part of lstIssues. If it already is, do nothing (preserve user scroll).
        // Otherwise, scroll so the item lands near the vertical center when
        // possible, otherwise near the edge.
        public void ScrollIssueIntoView(int index)
        {
            if (lstIssues == null)
                return;
            if (_issues == null || _issues.Count == 0)
                return;
            if (index < 0 || index >= _issues.Count)
                return;
            if (lstIssues.Items.Count == 0)
                return;
            if (index >= lstIssues.Items.Count)
                return;

            try
            {
                int itemHeight = lstIssues.ItemHeight;
                // The visible row count comes from the list box's fixed item height. A list
                // shorter than one row still counts as showing one.
                int visibleCount = lstIssues.ClientSize.Height / itemHeight;
                if (visibleCount <= 0)
                    visibleCount = 1;

                int firstVisible = lstIssues.TopIndex;
                int lastVisible = firstVisible + visibleCount - 1;

                if (index >= firstVisible && index <= lastVisible)
                    return;

                // Example: a 316-pixel list with 16-pixel rows shows 19 rows. With TopIndex 0,
                // index 50 is off screen, so newTop is 50 - 9 = 41. With 100 items maxTop is 81,
                // so 41 stands, and a target near the end is clamped to 81.
                int newTop = index - visibleCount / 2;
                if (newTop < 0)
                    newTop = 0;

                int maxTop = Math.Max(0, lstIssues.Items.Count - visibleCount);
                if (newTop > maxTop)
                    newTop = maxTop;

                lstIssues.TopIndex = newTop;
            }
            catch
            {
                // Never propagate scroll errors into user-visible UI events.
            }
        }

        /// <summary>
        /// Disposes the designer container when disposing, then lets the base class dispose the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control at its designed position, with Lithuanian default captions that
        /// ApplyLanguage replaces in the constructor. TabIndex orders keyboard focus from the list
        /// through the buttons to the checkboxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.lstIssues = new ListBox();
            this.btnApply = new Button();
            this.btnIgnore = new Button();
            this.btnNext = new Button();
            this.lblCount = new Label();
            this.lblWrong = new Label();
            this.lblSuggestion = new Label();
            this.cmbSuggestions = new ComboBox();
            this.checkBoxIgnoreCapitalized = new CheckBox();
            this.checkBoxIgnoreSoftCapitalized = new CheckBox();
            this.btnIgnoreAll = new Button();
            this.btnApplyAll = new Button();
            this.SuspendLayout();
            // 
            // lstIssues
            // 
            this.lstIssues.FormattingEnabled = true;
            this.lstIssues.ItemHeight = 16;
            this.lstIssues.Location = new Point(12, 70);
            this.lstIssues.Name = "lstIssues";
            this.lstIssues.Size = new Size(238, DesignedLstIssuesHeight);
            this.lstIssues.TabIndex = 0;
            this.lstIssues.SelectedIndexChanged += new EventHandler(this.lstIssues_SelectedIndexChanged);
            // 
            // btnApply
            // 
            this.btnApply.Enabled = false;
            this.btnApply.Location = new Point(12, DesignedButtonRow1Top);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new Size(64, 28);
            this.btnApply.TabIndex = 1;
            this.btnApply.Text = "Pakeisti";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new EventHandler(this.btnApply_Click);
            // 
            // btnIgnore
            // 
            this.btnIgnore.Enabled = false;
            this.btnIgnore.Location = new Point(82, DesignedButtonRow1Top);
            this.btnIgnore.Name = "btnIgnore";
            this.btnIgnore.Size = new Size(63, 28);
            this.btnIgnore.TabIndex = 2;
            this.btnIgnore.Text = "Ignor.";
            this.btnIgnore.UseVisualStyleBackColor = true;
            this.btnIgnore.Click += new EventHandler(this.btnIgnore_Click);
            // 
            // btnNext
            // 
            this.btnNext.Location = new Point(82, DesignedButtonRow2Top);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(49, 28);
            this.btnNext.TabIndex = 4;
            this.btnNext.Text = "Kitas";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            // 
            // lblCount
            // 
            this.lblCount.AutoSize = true;
            this.lblCount.Location = new Point(16, 12);
            this.lblCount.Name = "lblCount";
            this.lblCount.Size = new Size(99, 17);
            this.lblCount.TabIndex = 5;
            this.lblCount.Text = "Klaidų rasta: 0";
            // 
            // lblWrong
            // 
            this.lblWrong.AutoSize = true;
            this.lblWrong.Location = new Point(16, 30);
            this.lblWrong.Name = "lblWrong";
            this.lblWrong.Size = new Size(60, 17);
            this.lblWrong.TabIndex = 6;
            this.lblWrong.Text = "Klaida: -";
            // 
            // lblSuggestion
            // 
            this.lblSuggestion.AutoSize = true;
            this.lblSuggestion.Location = new Point(16, 48);
            this.lblSuggestion.Name = "lblSuggestion";
            this.lblSuggestion.Size = new Size(77, 17);
            this.lblSuggestion.TabIndex = 7;
            this.lblSuggestion.Text = "Siūlymas: -";
            // 
            // cmbSuggestions
            // 
            this.cmbSuggestions.DropDownStyle = ComboBoxStyle.Simple;
            this.cmbSuggestions.FormattingEnabled = true;
            this.cmbSuggestions.Location = new Point(12, DesignedCmbSuggestionsTop);
            this.cmbSuggestions.Name = "cmbSuggestions";
            this.cmbSuggestions.Size = new Size(238, 168);
            this.cmbSuggestions.TabIndex = 8;
            this.cmbSuggestions.SelectedIndexChanged += new EventHandler(this.cmbSuggestions_SelectedIndexChanged);
            this.cmbSuggestions.SelectionChangeCommitted += new EventHandler(this.cmbSuggestions_SelectionChangeCommitted);
            this.cmbSuggestions.KeyDown += new KeyEventHandler(this.cmbSuggestions_KeyDown);
            // 
            // checkBoxIgnoreCapitalized
            // 
            this.checkBoxIgnoreCapitalized.AutoSize = true;
            this.checkBoxIgnoreCapitalized.Location = new Point(19, DesignedCheckBoxTop);
            this.checkBoxIgnoreCapitalized.Name = "checkBoxIgnoreCapitalized";
            this.checkBoxIgnoreCapitalized.Size = new Size(151, 21);
            this.checkBoxIgnoreCapitalized.TabIndex = 9;
            this.checkBoxIgnoreCapitalized.Text = "Ign. did.r.";
            this.checkBoxIgnoreCapitalized.UseVisualStyleBackColor = true;
            this.checkBoxIgnoreCapitalized.CheckedChanged += new EventHandler(this.checkBoxIgnoreCapitalized_CheckedChanged);
            // 
            // checkBoxIgnoreSoftCapitalized
            // 
            this.checkBoxIgnoreSoftCapitalized.AutoSize = true;
            this.checkBoxIgnoreSoftCapitalized.Location = new Point(140, DesignedCheckBoxTop);
            this.checkBoxIgnoreSoftCapitalized.Name = "checkBoxIgnoreSoftCapitalized";
            this.checkBoxIgnoreSoftCapitalized.Size = new Size(178, 21);
            this.checkBoxIgnoreSoftCapitalized.TabIndex = 10;
            this.checkBoxIgnoreSoftCapitalized.Text = "Ign. did.r. soft";
            this.checkBoxIgnoreSoftCapitalized.UseVisualStyleBackColor = true;
            this.checkBoxIgnoreSoftCapitalized.CheckedChanged += new EventHandler(this.checkBoxIgnoreSoftCapitalized_CheckedChanged);
            // 
            // btnIgnoreAll
            // 
            this.btnIgnoreAll.Enabled = false;
            this.btnIgnoreAll.Location = new Point(12, DesignedButtonRow2Top);
            this.btnIgnoreAll.Name = "btnIgnoreAll";
            this.btnIgnoreAll.Size = new Size(62, 28);
            this.btnIgnoreAll.TabIndex = 3;
            this.btnIgnoreAll.Text = "Ign. all";
            this.btnIgnoreAll.UseVisualStyleBackColor = true;
            this.btnIgnoreAll.Click += new EventHandler(this.btnIgnoreAll_Click);
            // 
            // btnApplyAll
            // 
            this.btnApplyAll.Enabled = false;
            this.btnApplyAll.Location = new Point(12, DesignedApplyAllTop);
            this.btnApplyAll.Name = "btnApplyAll";
            this.btnApplyAll.Size = new Size(238, 28);
            this.btnApplyAll.TabIndex = 11;
            this.btnApplyAll.Text = "Pataisyti viską";
            this.btnApplyAll.UseVisualStyleBackColor = true;
            this.btnApplyAll.Click += new EventHandler(this.btnApplyAll_Click);
            // 
            // CheckerPane
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btnApplyAll);
            this.Controls.Add(this.btnIgnoreAll);
            this.Controls.Add(this.checkBoxIgnoreSoftCapitalized);
            this.Controls.Add(this.checkBoxIgnoreCapitalized);
            this.Controls.Add(this.cmbSuggestions);
            this.Controls.Add(this.lblSuggestion);
            this.Controls.Add(this.lblWrong);
            this.Controls.Add(this.lblCount);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnIgnore);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.lstIssues);
            this.Name = "CheckerPane";
            this.Size = new Size(262, DesignedTotalHeight);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
    /// <summary>
    /// Has no members other than an empty constructor.
    /// </summary>
    internal class Models
    {
        public Models()
        {
        }
    }
}
