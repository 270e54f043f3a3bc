// Stands in for Word's object model (Microsoft.Office.Interop.Word). A document is its text: paragraphs end in '\r'
// and the text ends with one. A Range is a start and an end over it; setting its Text replaces that span and shifts
// the document's other ranges after it. Find makes literal forward searches. There are no revisions and no lists.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();

    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);

    public enum WdFindWrap
    {
        wdFindStop = 0
    }

    public enum WdRevisionType
    {
        wdRevisionDelete = 2
    }

    public enum WdListType
    {
        wdListNoNumbering = 0,
        wdListBullet = 2,
        wdListSimpleNumbering = 3,
        wdListOutlineNumbering = 4,
        wdListMixedNumbering = 5
    }

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        public Documents Documents { get; }
        /// <summary>
        /// With no document open, ActiveDocument and ActiveWindow are null here, whereas Word
        /// throws a COM error for both when no document is open.
        /// </summary>
        public Document ActiveDocument { get; private set; }
        public Selection Selection { get; private set; }
        public Window ActiveWindow { get { return ActiveDocument?.Window; } }

        public event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;
        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;

        internal void Activate(Document document)
        {
            ActiveDocument = document;
            Selection = new Selection(document.Range(0, 0));
            DocumentChange?.Invoke();
        }

        internal void OnWindowSelectionChange()
        {
            WindowSelectionChange?.Invoke(Selection);
        }
    }

    public class Documents
    {
        private readonly Application _application;
        private int _count;

        internal Documents(Application application)
        {
            _application = application;
        }

        // A new empty document ("\r"), which becomes the active one.
        public Document Add()
        {
            var document = new Document(_application, "Document" + (++_count));
            _application.Activate(document);
            return document;
        }
    }

    // Each document has its own window, as in Word.
    public class Window
    {
        // The host keeps the selection in view itself.
        public void ScrollIntoView(object obj, ref object Start) { }
    }

    public class Document
    {
        private readonly List<WeakReference<Range>> _ranges = new List<WeakReference<Range>>();

        internal Document(Application application, string name)
        {
            Application = application;
            Name = name;
            Text = "\r";
            Window = new Window();
        }

        internal Application Application { get; }
        internal Window Window { get; }

        // Read by the add-in from a worker thread as well: the text is replaced whole, and the range list is locked.
        internal string Text { get; private set; }

        public string FullName { get { return Name; } }
        public string Name { get; }
        public Range Content { get { return Range(0, Text.Length); } }
        public Paragraphs Paragraphs { get { return new Paragraphs(this); } }
        public Revisions Revisions { get { return new Revisions(); } }

        public Range Range(int Start, int End)
        {
            var range = new Range(this, Start, End);
            lock (_ranges) _ranges.Add(new WeakReference<Range>(range));
            return range;
        }

        internal int Clamp(int position)
        {
            return Math.Max(0, Math.Min(Text.Length, position));
        }

        // Replaces [start, end) of the text; the final paragraph mark stays. Positions after the span shift by the
        // change of length, positions inside it stay within the new text, and the target range covers the new text.
        internal void Replace(Range target, string value)
        {
            value = (value ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
            int start = Math.Min(target.Start, Text.Length - 1);
            int end = Math.Min(target.End, Text.Length - 1);
            int newEnd = start + value.Length;
            int delta = value.Length - (end - start);
            lock (_ranges)
            {
                Text = Text.Substring(0, start) + value + Text.Substring(end);
                _ranges.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in _ranges)
                {
                    Range range;
                    if (!weak.TryGetTarget(out range) || range == target) continue;
                    range.Move(Shift(range.Start, end, newEnd, delta), Shift(range.End, end, newEnd, delta));
                }
            }
            target.Move(start, newEnd);
        }

        private static int Shift(int position, int end, int newEnd, int delta)
        {
            if (position >= end) return position + delta;
            return Math.Min(position, newEnd);
        }
    }

    public class Range
    {
        private int _start;
        private int _end;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            SetRange(start, end);
        }

        public Document Document { get; }

        public int Start
        {
            get { return _start; }
            set { _start = Document.Clamp(value); if (_end < _start) _end = _start; }
        }

        public int End
        {
            get { return _end; }
            set { _end = Document.Clamp(value); if (_start > _end) _start = _end; }
        }

        public string Text
        {
            get { return Document.Text.Substring(_start, _end - _start); }
            set { Document.Replace(this, value); }
        }

        public Range Duplicate { get { return Document.Range(_start, _end); } }
        public Find Find { get { return new Find(this); } }
        public Words Words { get { return new Words(this); } }
        public Revisions Revisions { get { return new Revisions(); } }
        public ListFormat ListFormat { get { return new ListFormat(); } }

        public void SetRange(int Start, int End)
        {
            _start = Document.Clamp(Start);
            _end = Math.Max(_start, Document.Clamp(End));
        }

        internal void Move(int start, int end)
        {
            _start = start;
            _end = end;
        }

        public void Select()
        {
            Document.Application.Selection.SetRange(_start, _end);
        }

        /// <summary>
        /// An empty range deletes nothing here and nothing is returned, whereas Word's Range.Delete
        /// on a collapsed range deletes the character after it and returns the number of units
        /// deleted.
        /// </summary>
        public void Delete()
        {
            Text = "";
        }
    }

    public class Find
    {
        private readonly Range _range;
        private int _hitStart = -1;
        private int _hitEnd = -1;
        private int _searchEnd;

        internal Find(Range range)
        {
            _range = range;
        }

        public string Text { get; set; }
        public bool Forward { get; set; } = true;
        /// <summary>
        /// Execute never reads Wrap, Forward, MatchWildcards, MatchSoundsLike, MatchAllWordForms or
        /// MatchDiacritics, whereas Word applies them to the search.
        /// </summary>
        public WdFindWrap Wrap { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchSoundsLike { get; set; }
        public bool MatchAllWordForms { get; set; }
        public bool MatchDiacritics { get; set; }

        public void ClearFormatting() { }

        // Searches the range (after a hit, the rest of the first search's span) and moves the range to the hit.
        public bool Execute()
        {
            if (string.IsNullOrEmpty(Text)) return false;
            int from = _range.Start;
            if (from == _hitStart && _range.End == _hitEnd) from = _hitEnd;
            else _searchEnd = _range.End;

            string text = _range.Document.Text;
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            while (from + Text.Length <= _searchEnd)
            {
                int at = text.IndexOf(Text, from, _searchEnd - from, comparison);
                if (at < 0) return false;
                int after = at + Text.Length;
                if (!MatchWholeWord
                    || ((at == 0 || !char.IsLetterOrDigit(text[at - 1])) && (after == text.Length || !char.IsLetterOrDigit(text[after]))))
                {
                    _range.SetRange(at, after);
                    _hitStart = at;
                    _hitEnd = after;
                    return true;
                }
                from = at + 1;
            }
            return false;
        }
    }

    public class Paragraphs
    {
        private readonly List<Paragraph> _items = new List<Paragraph>();

        /// <summary>
        /// The paragraphs are found once, when the collection is made, so a collection kept across
        /// edits keeps the old bounds, whereas Word's Paragraphs follows the document.
        /// </summary>
        internal Paragraphs(Document document)
        {
            string text = document.Text;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r') continue;
                _items.Add(new Paragraph(document, start, i + 1));
                start = i + 1;
            }
        }

        public int Count { get { return _items.Count; } }

        // 1-based, as in Word.
        public Paragraph this[int Index] { get { return _items[Index - 1]; } }
    }

    public class Paragraph
    {
        private readonly Document _document;
        private readonly int _start;
        private readonly int _end;

        internal Paragraph(Document document, int start, int end)
        {
            _document = document;
            _start = start;
            _end = end;
        }

        public Range Range { get { return _document.Range(_start, _end); } }
    }

    // A word is a run of letters and digits, or one other character, with the spaces after it; a paragraph mark is
    // a word of its own.
    public class Words
    {
        private readonly List<Range> _items = new List<Range>();

        /// <summary>
        /// As with Paragraphs here, the words are found once and do not follow later edits, unlike
        /// Word's live collection.
        /// </summary>
        internal Words(Range range)
        {
            string text = range.Document.Text;
            int i = range.Start;
            while (i < range.End)
            {
                int start = i;
                if (char.IsLetterOrDigit(text[i]))
                    while (i < range.End && char.IsLetterOrDigit(text[i])) i++;
                else
                    i++;
                if (text[start] != '\r')
                    while (i < range.End && text[i] == ' ') i++;
                _items.Add(range.Document.Range(start, i));
            }
        }

        public int Count { get { return _items.Count; } }

        // 1-based, as in Word.
        public Range this[int Index] { get { return _items[Index - 1]; } }
    }

    public class Revisions : IEnumerable
    {
        public int Count { get { return 0; } }

        public IEnumerator GetEnumerator() { yield break; }
    }

    public class Revision
    {
        public WdRevisionType Type { get; }
        public Range Range { get; }
    }

    public class ListFormat
    {
        public WdListType ListType { get { return WdListType.wdListNoNumbering; } }
    }

    public class Selection
    {
        private readonly Range _range;

        internal Selection(Range range)
        {
            _range = range;
        }

        public Range Range { get { return _range.Duplicate; } }
        public int Start { get { return _range.Start; } }
        public int End { get { return _range.End; } }

        // Raises WindowSelectionChange, as Word does.
        public void SetRange(int Start, int End)
        {
            _range.SetRange(Start, End);
            _range.Document.Application.OnWindowSelectionChange();
        }
    }
}
