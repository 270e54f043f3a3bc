// Stands in for Word running the add-in: `WordHost.exe FILE` opens FILE (UTF-8 text, a line a paragraph) as the
// active document, creates ThisAddIn and Ribbon1 and starts them as the Office runtime would, and shows one window:
// the ribbon's buttons and mode drop-down, the document's text and the task pane docked at the right.
// WORDHOST_PROVIDER_STUB (e.g. http://127.0.0.1:8765) points the AI clients and the licence activation at the
// provider stand-in (stubs/ProviderStub).
using LT_Spelling_1;
using Microsoft.Office.Tools.Ribbon;
using SpellChecker.Ai;
using SpellChecker.Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string stub = Environment.GetEnvironmentVariable("WORDHOST_PROVIDER_STUB");
            if (!string.IsNullOrEmpty(stub))
            {
                OpenAiGrammarClient.EndpointOverride = stub + "/v1/chat/completions";
                ClaudeGrammarClient.EndpointOverride = stub + "/v1/messages";
                GeminiGrammarClient.EndpointOverride = stub + "/v1beta/interactions";
                AiGrammarClient.LmStudioBaseUrlOverride = stub;
                LicenseActivationClient.EndpointOverride = stub + "/api/activate";
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            var word = new Word.Application();
            // Word would open FILE in its own format; here a new blank document only gets the
            // file's lines as plain text.
            word.Documents.Add().Content.Text = string.Join("\n", File.ReadAllLines(args[0], Encoding.UTF8));
            var addIn = new ThisAddIn(new Microsoft.Office.Tools.Word.ApplicationFactory(), word);
            addIn.OnStartup();
            var ribbon = new Ribbon1();
            Globals.Ribbons.Ribbon1 = ribbon;
            ribbon.PerformLoad();
            System.Windows.Forms.Application.Run(new HostForm(word, addIn, ribbon, Path.GetFileName(args[0])));
            addIn.OnShutdown();
        }
    }

    internal class HostForm : Form
    {
        private readonly Word.Application _word;
        private readonly TextBox _text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, HideSelection = false, Font = new Font(FontFamily.GenericSansSerif, 11) };
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ToolTip _tips = new ToolTip();
        private readonly List<Action> _refreshers = new List<Action>();
        private bool _syncing;
        private int _boxStart = -1, _boxLength = -1;

        public HostForm(Word.Application word, ThisAddIn addIn, Ribbon1 ribbon, string title)
        {
            _word = word;
            Text = title + " - WordHost";
            Size = new Size(1200, 880);
            foreach (RibbonTab tab in ribbon.Tabs)
                foreach (RibbonGroup group in tab.Groups)
                    AddControls(group.Items);

            Controls.Add(_text);
            Microsoft.Office.Tools.CustomTaskPane pane;
            CheckerPane ui;
            string error;
            if (addIn.TryEnsureActiveCheckerPane(out pane, out ui, out error))
            {
                // Word shows a custom task pane in a frame of its own; here the pane's control is
                // docked in the form and only the pane's Visible flag is mirrored onto it.
                pane.Control.Dock = DockStyle.Right;
                pane.Control.Visible = pane.Visible;
                pane.VisibleChanged += (s, e) => pane.Control.Visible = pane.Visible;
                Controls.Add(pane.Control);
            }
            Controls.Add(_ribbon);
            _text.TextChanged += (s, e) => ToDocument();
            // Word shows edits and selection changes at once; this window polls instead, so a
            // change the add-in makes appears only at the next 200 ms tick.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) => Sync();
            timer.Start();
            Sync();
        }

        private void AddControls(IList<RibbonControl> items)
        {
            foreach (RibbonControl item in items)
            {
                if (item is RibbonBox box) { AddControls(box.Items); continue; }
                if (item is RibbonButton rb)
                {
                    var button = new Button { AutoSize = true };
                    button.Click += (s, e) => rb.PerformClick();
                    _refreshers.Add(() => { button.Text = rb.Label; _tips.SetToolTip(button, rb.ScreenTip); });
                    _ribbon.Controls.Add(button);
                }
                else if (item is RibbonDropDown dd)
                {
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
                    foreach (RibbonDropDownItem it in dd.Items) combo.Items.Add(it.Label);
                    combo.SelectionChangeCommitted += (s, e) => dd.SelectedItemIndex = combo.SelectedIndex;
                    _refreshers.Add(() =>
                    {
                        for (int i = 0; i < dd.Items.Count; i++)
                            if ((string)combo.Items[i] != dd.Items[i].Label) combo.Items[i] = dd.Items[i].Label;
                        combo.SelectedIndex = dd.SelectedItemIndex; combo.Enabled = dd.Enabled; _tips.SetToolTip(combo, dd.ScreenTip); });
                    _ribbon.Controls.Add(combo);
                }
            }
        }

        // The box shows the document's text with "\n" for each paragraph mark but the last, so offsets are the same.
        private static string BoxText(Word.Document doc)
        {
            string text = doc.Content.Text;
            return text.Substring(0, text.Length - 1).Replace('\r', '\n');
        }

        // Applies the user's edit to the document as the one changed span, so Word's ranges shift past it.
        private void ToDocument()
        {
            if (_syncing) return;
            Word.Document doc = _word.ActiveDocument;
            string before = BoxText(doc), after = _text.Text.Replace("\r\n", "\n");
            int prefix = 0, suffix = 0;
            while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
            while (suffix < before.Length - prefix && suffix < after.Length - prefix
                && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
            doc.Range(prefix, before.Length - suffix).Text = after.Substring(prefix, after.Length - prefix - suffix);
        }

        // Brings ribbon labels, the document's text and the selection across, whichever side moved.
        private void Sync()
        {
            foreach (Action refresh in _refreshers) refresh();
            Word.Document doc = _word.ActiveDocument;
            Word.Selection selection = _word.Selection;
            _syncing = true;
            if (_text.Text != BoxText(doc)) { _text.Text = BoxText(doc); _boxStart = -1; }
            _syncing = false;
            if (_text.SelectionStart != _boxStart || _text.SelectionLength != _boxLength)
            {
                if (_boxStart >= 0) selection.SetRange(_text.SelectionStart, _text.SelectionStart + _text.SelectionLength);
                else { _text.Select(selection.Start, selection.End - selection.Start); _text.ScrollToCaret(); }
            }
            else if (selection.Start != _boxStart || selection.End != _boxStart + _boxLength)
            {
                _text.Select(selection.Start, selection.End - selection.Start);
                _text.ScrollToCaret();
            }
            _boxStart = _text.SelectionStart;
            _boxLength = _text.SelectionLength;
        }
    }
}
