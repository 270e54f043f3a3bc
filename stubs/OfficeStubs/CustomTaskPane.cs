// Stands in for the Office add-in runtime's task panes (Microsoft.Office.Tools.CustomTaskPane and
// CustomTaskPaneCollection): a pane holds its control, window and visibility; the host docks the
// control and follows VisibleChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private bool _visible;

        internal CustomTaskPane(UserControl control, object window)
        {
            Control = control;
            Window = window;
        }

        public UserControl Control { get; }
        public object Window { get; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        /// <summary>
        /// The title argument is ignored and the pane has no Title, whereas the runtime's Add sets
        /// the new pane's Title from it.
        /// </summary>
        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, window);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            return _panes.Remove(customTaskPane);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() { return _panes.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
