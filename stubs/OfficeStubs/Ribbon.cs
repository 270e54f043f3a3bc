// Stands in for the Office add-in runtime's ribbon (Microsoft.Office.Tools.Ribbon, Microsoft.Office.Core): the
// controls hold their properties and raise their events; the host shows them and calls the Perform methods.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum RibbonControlSize
    {
        RibbonControlSizeRegular = 0,
        RibbonControlSizeLarge = 1
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public enum RibbonControlIdType
    {
        Custom = 0,
        Office = 1
    }

    public enum RibbonBoxStyle
    {
        Horizontal = 0,
        Vertical = 1
    }

    public class RibbonFactory
    {
        public RibbonTab CreateRibbonTab() { return new RibbonTab(); }
        public RibbonGroup CreateRibbonGroup() { return new RibbonGroup(); }
        public RibbonButton CreateRibbonButton() { return new RibbonButton(); }
        public RibbonBox CreateRibbonBox() { return new RibbonBox(); }
        public RibbonDropDown CreateRibbonDropDown() { return new RibbonDropDown(); }
        public RibbonDropDownItem CreateRibbonDropDownItem() { return new RibbonDropDownItem(); }
    }

    public class RibbonBase : System.ComponentModel.Component
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        public RibbonFactory Factory { get; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public string Name { get; set; }
        public string RibbonType { get; set; }

        public event RibbonUIEventHandler Load;

        /// <summary>
        /// SuspendLayout and ResumeLayout do nothing here, whereas the runtime's versions hold off
        /// laying out the ribbon's controls and then resume it.
        /// </summary>
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }

        // Raised by the host as Office raises it when the ribbon is loaded.
        public void PerformLoad() { Load?.Invoke(this, new RibbonUIEventArgs()); }
    }

    public class RibbonComponent
    {
        public string Name { get; set; }

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        /// <summary>
        /// Does nothing here, whereas the runtime's PerformLayout makes the control apply layout to
        /// its child controls.
        /// </summary>
        public void PerformLayout() { }
    }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
        public string OfficeId { get; set; }
    }

    public class RibbonTab : RibbonComponent
    {
        public RibbonControlId ControlId { get; } = new RibbonControlId();
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
        public string Label { get; set; }
    }

    public class RibbonControl : RibbonComponent
    {
    }

    public class RibbonGroup : RibbonControl
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
        public string Label { get; set; }
    }

    public class RibbonBox : RibbonControl
    {
        public RibbonBoxStyle BoxStyle { get; set; }
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    public class RibbonButton : RibbonControl
    {
        public Microsoft.Office.Core.RibbonControlSize ControlSize { get; set; }
        public string Label { get; set; }
        public string OfficeImageId { get; set; }
        public bool ShowImage { get; set; }
        public string ScreenTip { get; set; }

        public event RibbonControlEventHandler Click;

        // Raised by the host when the button is clicked.
        public void PerformClick() { Click?.Invoke(this, new RibbonControlEventArgs()); }
    }

    public class RibbonDropDownItem : RibbonComponent
    {
        public string Label { get; set; }
    }

    public class RibbonDropDown : RibbonControl
    {
        private int _selectedItemIndex;

        public IList<RibbonDropDownItem> Items { get; } = new List<RibbonDropDownItem>();
        public string Label { get; set; }
        public bool ShowLabel { get; set; }
        public string ScreenTip { get; set; }
        public bool Enabled { get; set; } = true;

        // Setting it raises SelectionChanged, as Ribbon1.SyncModeDropDown expects; the host sets it on the user's pick.
        public int SelectedItemIndex
        {
            get { return _selectedItemIndex; }
            set
            {
                if (_selectedItemIndex == value) return;
                _selectedItemIndex = value;
                SelectionChanged?.Invoke(this, new RibbonControlEventArgs());
            }
        }

        public event RibbonControlEventHandler SelectionChanged;
    }
}
